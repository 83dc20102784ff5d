namespace Melsania.AppDomainUtils {

    /// <summary>
    /// The choices made in the setup wizard, saved by InstallPreferencesUtils for the application
    /// to apply.
    /// </summary>
    public class InstallPreferences {
        public bool LaunchOnStartup { get; set; }
        public bool EnableSecureSearch { get; set; }
        public bool InstallEabChromeExtension { get; set; }

        public InstallPreferences(bool launchOnStartup, bool enableSecureSearch, bool installEabChromeExtension) {
            LaunchOnStartup = launchOnStartup;
            EnableSecureSearch = enableSecureSearch;
            InstallEabChromeExtension = installEabChromeExtension;
        }
    }
}
