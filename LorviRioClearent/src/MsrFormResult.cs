using System.Linq;

namespace LorviRio.Clearent
{
    /// <summary>
    /// Transaction results from MSR form.
    /// </summary>
    public enum MsrFormResult
    {
        /// <summary>
        /// Form was canceled.
        /// </summary>
        Cancelled = 0,

        /// <summary>
        /// MSR entry.
        /// </summary>
        CardSwiped = 1,

        /// <summary>
        /// HPP.
        /// </summary>
        HppTransaction = 2,
    }
}
