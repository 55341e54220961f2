using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnozo.Win.Core.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Whether the dictionary holds the key in any case, whatever comparer the dictionary
        /// itself uses.
        /// </summary>
        public static bool ContainsKeyIgnoreCase(this IDictionary<string, string> dictionary, string key)
        {
            return dictionary.Keys.Any(t => string.Equals(t, key, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
