// Stand-in helper: the card that the stand-in terminal and gateway "read", and the card rules
// that the stand-in payment engine applies.
using System;
using System.Linq;

namespace StandIns
{
    public class Card
    {
        public string Number = "4111111111111111";
        /// <summary>MMYY</summary>
        public string Exp = "1230";
        /// <summary>LAST/FIRST, as a magnetic track holds it.</summary>
        public string Name = "DOE/JANE";

        public string Masked { get { return new string('X', Number.Length - 4) + Number.Substring(Number.Length - 4); } }
        public string LastName { get { return Name.Split('/')[0]; } }
        public string FirstName { get { var p = Name.Split('/'); return p.Length > 1 ? p[1] : ""; } }
        public string Brand { get { return Brands[Number[0] - '0']; } }

        static readonly string[] Brands = { "OTHER", "OTHER", "MASTERCARD", "AMERICAN EXPRESS", "VISA", "MASTERCARD", "DISCOVER", "OTHER", "OTHER", "OTHER" };

        public static bool Luhn(string number)
        {
            if (string.IsNullOrEmpty(number) || number.Length < 12 || !number.All(char.IsDigit))
                return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int d = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1 && (d *= 2) > 9)
                    d -= 9;
                sum += d;
            }
            return sum % 10 == 0;
        }

        /// <summary>True when an MMYY expiry is well formed and its month has not ended.</summary>
        public static bool NotExpired(string mmyy, DateTime today)
        {
            int month, year;
            if (mmyy == null || mmyy.Length != 4 || !int.TryParse(mmyy.Substring(0, 2), out month)
                || !int.TryParse(mmyy.Substring(2), out year) || month < 1 || month > 12)
                return false;
            return new DateTime(2000 + year, month, 1).AddMonths(1) > today;
        }
    }
}
