/*
 * Holds connection and pairing settings, including the MAC key, label and signing counter, which
 * PointClient reads and updates.
 */
namespace LorviRio.Point
{
	public class PointConfig
	{
		public string Address { get; set; }
		public int Port { get; set; }
		public string MacLabel { get; set; }
		public string Mac { get; set; }
		public int Counter { get; set; }
		public bool AllowDebit { get; set; }

		public PointConfig ()
		{
		}
	}
}
