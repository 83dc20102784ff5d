using Microsoft.Win32;
using System;
using System.Globalization;

namespace Melsania {
    public class RegistryUtils {

        public const string UninstallFolderParentKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\";
        public const string UninstallKeyName = "Uninstall";
        public const string UninstallRegistryParenKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string UpdateDateRegistryKeyName = "InstallDate";


        private const string InstallerPidRegistryKeyName = "ipid";
        public const string GeoRegistryKeyName = "igeo";
        public const string InstallDateRegistryKeyName = "InstallDateFixed";
        public const string InstallChannelRegistryKeyName = "ichn";
        public const string UpdateDateFormat = "yyyyMMdd";
        static readonly DateTime InstallDateParseExceptionDT = new DateTime(2014, 7, 10);

        private static bool AppInfoWriteDisabled;
        private static String AfterUninstallInstanceId;

        /// <summary>
        /// Returns the per-user instance id and creates a new GUID when the value is missing or is
        /// not a string. After DeleteRegistryApplicationInfoKey, it returns the id captured at that
        /// point instead of recreating the key.
        /// </summary>
        public static String GetSetInstanceId() {
            if (AppInfoWriteDisabled) {
                return AfterUninstallInstanceId ?? "lost-iid";
            }
            var rp = GetCurrentUserAppRegPath();
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(rp, true) ?? Registry.CurrentUser.CreateSubKey(rp)) {
                object oAppInstanceUUID = rk.GetValue("iuid");
                string appInstanceId;
                if (oAppInstanceUUID == null || typeof(String) != oAppInstanceUUID.GetType()) {
                    appInstanceId = Guid.NewGuid().ToString();
                    rk.SetValue("iuid", appInstanceId);
                } else {
                    appInstanceId = (string)oAppInstanceUUID;
                }
                return appInstanceId;
            }
        }

        public static string GetLastUpdateDateNonAdmin() {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(GetCurrentUserAppRegPath(), true)) {
                return (string)rk.GetValue(RegistryUtils.UpdateDateRegistryKeyName);
            }
        }

        public static void TouchLastUpdateDateNonAdmin(DateTime dt) {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(GetCurrentUserAppRegPath(), true)) {
                rk.SetValue(RegistryUtils.UpdateDateRegistryKeyName, GetInstallUpdateDate(dt));
            }
        }

        /// <summary>
        /// The yyyyMMdd pattern with invariant culture always gives eight ASCII digits, whatever
        /// the user's locale.
        /// </summary>
        public static string GetInstallUpdateDate(DateTime dt) {
            return dt.ToString(RegistryUtils.UpdateDateFormat, CultureInfo.InvariantCulture);
        }

        public static void DeleteRegistryApplicationInfoKey() {
            // The id is read before the key is deleted so that later requests still send the same
            // id.
            AfterUninstallInstanceId = GetSetInstanceId();
            AppInfoWriteDisabled = true;
            Registry.CurrentUser.DeleteSubKeyTree(GetCurrentUserAppRegPath());
        }

        /// <summary>
        /// The pid is stored as a string. A stored value that is not numeric makes int.Parse throw.
        /// </summary>
        public static int? GetRegistryInstallerPid() {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(GetCurrentUserAppRegPath())) {
                object ro = rk.GetValue(InstallerPidRegistryKeyName);
                if (ro != null && ro is string) {
                    return int.Parse((string)ro, NumberStyles.Integer);
                }
            }
            return null;
        }

        public static void SetRegistryInstallerPid(int pid) {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(GetCurrentUserAppRegPath(), true)) {
                rk.SetValue(InstallerPidRegistryKeyName, pid.ToString());
            }
        }

        public static void ClearRegistryInstallerPid() {
            DeleteUserAppProperty(InstallerPidRegistryKeyName);
        }

        public static void DeleteUserAppProperty(string propertyName) {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(GetCurrentUserAppRegPath(), true)) {
                if (rk == null) {
                    return;
                }
                rk.DeleteValue(propertyName, false);
            }
        }

        public static string GetCurrentUserAppRegPath() {
            return @"Software\EasyAdBlocker";
        }

        public const string Sprp = "c3VwcHJlc3NfZmlyc3RfcnVuX3BhZ2U="; // "suppress_first_run_page" in base 64

        /// <summary>
        /// Writes the policy value only when it is not already 1, and returns true only when it
        /// wrote it. Writing under LocalMachine needs administrator rights.
        /// </summary>
        public static bool ExtensionTypSuppessorRegKeyCheckSet() {
            if (ExtTypSuppressionSet()) {
                return false;
            }
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(GetExtPolicySettingPath())) {
                rk.SetValue(Configuration.GetVal(Sprp), 1, RegistryValueKind.DWord);
            }
            return true;
        }

        public static bool ExtTypSuppressionSet() {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(GetExtPolicySettingPath())) {
                // A missing key, a missing value, or any value that does not print as "1" counts
                // as unset.
                return ("1".Equals(rk?.GetValue(Configuration.GetVal(Sprp))?.ToString()));
            }
        }

        private static string GetExtPolicySettingPath() {
            return GetExtSettingPath() + Configuration.GetVal("XHBvbGljeQ=="); // "\policy" in base 64
        }

        private static string GetExtSettingPath() {
            return Configuration.GetVal("U09GVFdBUkVcUG9saWNpZXNcR29vZ2xlXENocm9tZVwzcmRwYXJ0eVxleHRlbnNpb25zXA==") // "SOFTWARE\Policies\Google\Chrome\3rdparty\extensions\" in base 64
                                 + Configuration.GetVal("bmFmZm9pY2ZwaGdtbGdpa3BjbWdoZG9vZWprYm9pZmQ="); // "naffoicfphgmlgikpcmghdooejkboifd" in base 64
        }

        public static void DeleteExtensionTypSuppessorRegKey() {
            // Removes the whole extension settings key, including its policy subkey. A key that
            // does not exist is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(GetExtSettingPath(), false);
        }

        public static void SetInstallChannel(bool uinstaller) {
            // Passing true records the website channel, and passing false records the "is"
            // channel.
            SetUserAppPropertyIfNotNull(InstallChannelRegistryKeyName, uinstaller ? WEBSITE_CHANNEL_NAME : IS_CHANNEL_NAME);
        }

        public static string GetInstallChannel() {
            return GetUserAppPropertyOrNull(InstallChannelRegistryKeyName);
        }

        public static string GetUserAppPropertyOrNull(string propertyName) {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(GetCurrentUserAppRegPath(), true)) {
                return (string) rk?.GetValue(propertyName, null);
            }
        }

        public static void SetUserAppPropertyIfNotNull(string propertyName, string value) {
            if (value == null) {
                return;
            }
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(GetCurrentUserAppRegPath(), true)) {
                rk.SetValue(propertyName, value);
            }
        }

        public static string GetInstallGeo() {
            return GetUserAppPropertyOrNull(GeoRegistryKeyName);
        }

        /// <summary>
        /// The first recorded date wins, and later calls do nothing.
        /// </summary>
        public static void SetInstalledDate(DateTime dt) {
            if (GetInstalledDate() != null) {
                return;
            }
            SetUserAppPropertyIfNotNull(InstallDateRegistryKeyName, GetInstallUpdateDate(dt));
        }

        public static System.Nullable<DateTime> GetInstalledDate() {
            string installDate = GetUserAppPropertyOrNull(InstallDateRegistryKeyName);
            if (installDate == null) {
                return null;
            }
            try {
                return DateTime.ParseExact(installDate, RegistryUtils.UpdateDateFormat, CultureInfo.InvariantCulture);
            } catch (Exception) {
                // A stored date that cannot be parsed maps to a fixed fallback instead of null, so
                // SetInstalledDate will still not overwrite it.
                return InstallDateParseExceptionDT;
            }
        }

        public static void SetInstalledCountryCodeIfMissing(string countryCode) {
            // A blank or whitespace-only value counts as missing.
            if (!String.IsNullOrWhiteSpace(GetUserAppPropertyOrNull(GeoRegistryKeyName))) {
                return;
            }
            SetUserAppPropertyIfNotNull(GeoRegistryKeyName, countryCode);
        }

        /// <summary>
        /// Runs valueHandler on a pending preference and retries it across calls. The attempt
        /// counter starts at 0 and rises by one after each failure. Once it is above 3, which is
        /// after four failed runs, both values are deleted without running. A success, a missing
        /// value or an unreadable counter also deletes both values.
        /// </summary>
        public static void HandleInstallPreference(String prefName, Action<string> valueHandler) {
            var attemptsPrefName = "att_" + prefName;
            var cleaned = false;
            Action CleanupSilent = delegate () {
                try {
                    RegistryUtils.DeleteUserAppProperty(prefName);
                    RegistryUtils.DeleteUserAppProperty(attemptsPrefName);
                } catch (Exception) {
                    // nothing
                }
                cleaned = true;
            };
            var value = RegistryUtils.GetUserAppPropertyOrNull(prefName);
            if (value == null) {
                CleanupSilent();
                return;
            }
            var attemptsString = GetUserAppPropertyOrNull(attemptsPrefName);
            var attempts = 0;
            if (attemptsString == null) {
                RegistryUtils.SetUserAppPropertyIfNotNull(attemptsPrefName, "" + attempts);
            } else if (!int.TryParse(attemptsString, out attempts)) {
                CleanupSilent();
                return;
            }
            if (attempts > InstallPreferenceMaxPopAttempts) {
                CleanupSilent();
                return;
            }
            try {
                valueHandler(value);
                CleanupSilent();
                return;
            } catch (Exception) { // do not propagate any exception
            } finally {
                // cleaned tells the finally block whether both values were already deleted. Only a
                // failed run raises the counter.
                if (!cleaned) {
                    SetUserAppPropertyIfNotNull(attemptsPrefName, "" + (attempts + 1));
                }
            }
        }

        private const int InstallPreferenceMaxPopAttempts = 3;
        public const string WEBSITE_CHANNEL_NAME = "website";
        public const string IS_CHANNEL_NAME = "is";

        public static bool GetInstallPreferenceExtensionAdditionEnabled() {
            var val = RegistryUtils.GetUserAppPropertyOrNull("ip_ichext");
            bool result;
            // A missing or unparsable value counts as false.
            bool.TryParse(val, out result);
            return result;
        }
    }
}
