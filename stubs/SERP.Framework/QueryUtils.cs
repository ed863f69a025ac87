// Stand-in for SERP.Framework.Business.QueryUtils of the SERP.Framework package: only the member this library calls.
using System.Linq;

namespace SERP.Framework.Business
{
    public static class QueryUtils
    {
        /// <summary>
        /// Brings a sort expression to the plain form its callers split on ',': every whitespace
        /// character removed, so "-CreatedOnDate, +Code" becomes "-CreatedOnDate,+Code".
        /// </summary>
        public static string FormatSortInput(string sortInput)
        {
            return new string(sortInput.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
