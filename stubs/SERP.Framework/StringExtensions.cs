// Stand-in for the string extensions in SERP.Framework.Common of the SERP.Framework package: only the member this library calls.
using System.Globalization;
using System.Linq;
using System.Text;

namespace SERP.Framework.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Removes Vietnamese accents: "Hà Nội" becomes "Ha Noi" and "Đà Nẵng" becomes "Da Nang".
        /// </summary>
        public static string RemoveVietnameseSign(this string text)
        {
            string withoutMarks = new string(text.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .ToArray());

            return withoutMarks.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormC);
        }
    }
}
