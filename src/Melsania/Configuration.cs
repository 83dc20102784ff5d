using System;
using System.IO;

namespace Melsania {
    public class Configuration {

        public const string FILTER_REQUEST_HEADER = "Mozilla/5.0 (compatible; Melsania)";

        /// <summary>
        /// The environment variable that points the installer at another update and notification
        /// server; without it the vendor's server is used.
        /// </summary>
        public const string ServerUrlVariable = "MELSANIA_SERVER";
        private const string DefaultServerUrl = "https://www.vendor.example";
        private const string FolderName = "Melsania";
        private const string DriverName = "melsania";

        public static readonly TimeSpan UNINSTALL_POPUP_DELAY = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan ProcessLaunchMaxDuration = TimeSpan.FromMinutes(1);
        public static readonly Guid UninstallGuid = new Guid("6c1f0a52-8d3e-4b7a-9f21-3e5d7c9b4a10");
        // The last attempt after these delays runs at once; installs retry briefly, updates wait
        // longer for the running application to let go of its files.
        public static readonly TimeSpan[] UPDATER_INSTALL_MOVE_DELAYS = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) };
        public static readonly TimeSpan[] UPDATER_UPDATE_MOVE_DELAYS = { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) };

        public static string GetRevisionNumber() {
            return typeof(Configuration).Assembly.GetName().Version.ToString();
        }

        public static string GetOSVersion() {
            return Environment.OSVersion.VersionString;
        }

        public static string GetDriverName() {
            return DriverName;
        }

        public static string GetDriverFilename() {
            return DriverName + ".sys";
        }

        /// <summary>
        /// Program Files as Windows gives it; where the framework knows no such folder, the
        /// ProgramFiles environment variable that Windows also sets.
        /// </summary>
        public static string GetInstallationRootFolderPath() {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (programFiles.Length == 0) {
                programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            }
            return Path.Combine(programFiles, FolderName);
        }

        public static string GetLocalAppFolder() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
        }

        public static string GetCertsFolder() {
            return Path.Combine(GetLocalAppFolder(), "certs");
        }

        public static string GetLogsFolderPath() {
            return Path.Combine(GetLocalAppFolder(), "logs");
        }

        public static string BuildSoftwareUpdateUrl() {
            return GetServerUrl() + "/update";
        }

        public static string BuildBackupSoftwareUpdateUrl() {
            return GetServerUrl() + "/update-backup";
        }

        /// <summary>
        /// Carries no query string, since HttpUtils appends "?t=..." to it.
        /// </summary>
        public static string BuildErrorNotificationUrl() {
            return GetServerUrl() + "/notify";
        }

        /// <summary>
        /// Hidden strings are kept as they are stored; nothing is decoded here.
        /// </summary>
        public static string GetVal(string val) {
            return val;
        }

        private static string GetServerUrl() {
            return Environment.GetEnvironmentVariable(ServerUrlVariable) ?? DefaultServerUrl;
        }
    }
}
