namespace Melsania.AppDomainUtils {
    public class InstallPreferencesUtils {

        private const string LaunchOnStartupPreferenceName = "ip_startup";
        private const string SecureSearchPreferenceName = "ip_secsearch";
        private const string ExtensionPreferenceName = "ip_ichext";

        /// <summary>
        /// Stores each choice as a pending install preference, which the application handles
        /// through RegistryUtils.HandleInstallPreference; the extension's is also read by
        /// RegistryUtils.GetInstallPreferenceExtensionAdditionEnabled.
        /// </summary>
        public static void SaveInstallPreferences(InstallPreferences preferences) {
            RegistryUtils.SetUserAppPropertyIfNotNull(LaunchOnStartupPreferenceName, preferences.LaunchOnStartup.ToString());
            RegistryUtils.SetUserAppPropertyIfNotNull(SecureSearchPreferenceName, preferences.EnableSecureSearch.ToString());
            RegistryUtils.SetUserAppPropertyIfNotNull(ExtensionPreferenceName, preferences.InstallEabChromeExtension.ToString());
        }
    }
}
