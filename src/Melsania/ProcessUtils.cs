namespace Melsania {

    public class ProcessUtils {

        /// <summary>
        /// Compares only the part after the last backslash, lowercased and ordinal, so list entries
        /// must already be lowercase.
        /// </summary>
        public static bool FilteringEnabledForProcess(string processName, string[] list) {
            processName = StringUtils.SubstringAfterLast(processName, "\\");
            foreach (var p in list) {
                if (processName.ToLower().Equals(p, System.StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }
    }
}
