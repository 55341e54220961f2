using System;

namespace Melnozo.Win.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Splits the text at every occurrence of one separator string, which net48's string
        /// offers only through an array of separators.
        /// </summary>
        public static string[] Split(this string value, string separator, StringSplitOptions options)
        {
            return value.Split(new[] { separator }, options);
        }
    }
}
