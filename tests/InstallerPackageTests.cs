using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using installer;
using Melsania;
using Melsania.AppDomainUtils;
using Xunit;

namespace tests {
    public class InstallerPackageTests {

        private static MemoryStream Zip(params string[] names) {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
                foreach (var name in names) {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) {
                        writer.Write(name.EndsWith("/") ? "" : "content of " + name);
                    }
                }
            }
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void UnpacksFilesAndReturnsThisMachinesDriver() {
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "stale.txt"), "left from before");

            var driver = Installer.UnpackNewVersion(target, Zip("melsania.exe", "lib/", "lib/data.txt", "driver/w10-x64.sys", "driver/w10-x86.sys"));

            var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            Assert.Equal("content of driver/w10-" + arch + ".sys", Encoding.UTF8.GetString(driver));
            Assert.Equal("content of melsania.exe", File.ReadAllText(Path.Combine(target, "melsania.exe")));
            Assert.Equal("content of lib/data.txt", File.ReadAllText(Path.Combine(target, "lib", "data.txt")));
            Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
            Assert.False(Directory.Exists(Path.Combine(target, "driver")));
        }

        [Theory]
        [InlineData("../escape.txt")]
        [InlineData("lib/../../escape.txt")]
        [InlineData("/etc/escape.txt")]
        public void RefusesEntriesOutsideTheTargetFolder(string entry) {
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            var error = Assert.Throws<Exception>(() => Installer.UnpackNewVersion(target, Zip("melsania.exe", entry)));
            Assert.Contains(entry, error.Message);
        }

        [Fact]
        public void SavedInstallPreferencesArePendingForTheApplication() {
            RegistryUtils.GetSetInstanceId();
            InstallPreferencesUtils.SaveInstallPreferences(new InstallPreferences(false, true, true));

            string launchOnStartup = null;
            RegistryUtils.HandleInstallPreference("ip_startup", v => launchOnStartup = v);
            Assert.Equal("False", launchOnStartup);
            Assert.Equal("True", RegistryUtils.GetUserAppPropertyOrNull("ip_secsearch"));
            Assert.True(RegistryUtils.GetInstallPreferenceExtensionAdditionEnabled());
        }
    }
}
