using System;

namespace Melsania {
    public class StringUtils {

        /// <summary>
        /// Returns the part after the last separator. A string without the separator comes back
        /// whole, so a bare process name is compared as it is.
        /// </summary>
        public static string SubstringAfterLast(string s, string separator) {
            var pos = s.LastIndexOf(separator, StringComparison.Ordinal);
            return pos < 0 ? s : s.Substring(pos + separator.Length);
        }

        public static string TrimToNull(string s) {
            var trimmed = TrimToBlank(s);
            return trimmed.Length == 0 ? null : trimmed;
        }

        public static string TrimToBlank(string s) {
            return s == null ? "" : s.Trim();
        }

        public static bool IsBlank(string s) {
            return String.IsNullOrWhiteSpace(s);
        }

        public static string ReverseArray(string s) {
            var chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
