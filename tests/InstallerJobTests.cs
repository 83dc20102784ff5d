using System.IO;
using System.Text;
using Xunit;

namespace tests {
    public class InstallerJobTests {

        private const string UninstallStringValue = "name=\"UninstallString\"";

        [Fact]
        public void WizardInstallsAndFinishOpensTheThankYouPage() {
            using (var machine = new Machine()) {
                // In WinForms button text, "&&" shows a single "&", so this answer names the
                // "Accept & Install" button.
                var output = machine.Job("Next >|Accept && Install|Finish");

                Assert.Contains("Instance launched", output);
                Assert.True(File.Exists(Path.Combine(machine.ProgramFiles, "Melsania\\cur", "melsania.exe")));
                // On Unix "C:\\Windows" is not a rooted path, so Path.Combine keeps it under Root.
                // The backslash is part of the folder name there.
                Assert.True(File.Exists(Path.Combine(machine.Root, "C:\\Windows", "SysNative", "drivers", "melsania.sys")));
                Assert.True(File.Exists(Path.Combine(machine.Root, "tasks", "EasyAdBlocker")));
                Assert.True(File.Exists(Path.Combine(machine.Root, "home", ".config", "Microsoft", "Windows", "Start Menu", "Programs", "Easy Ad Blocker.lnk")));
                var registry = machine.Registry;
                // The registry is read as XML text, so the quote after the executable path appears
                // as &quot;.
                Assert.Contains("melsania.exe&quot; boot-start", registry);
                Assert.Contains(UninstallStringValue, registry);
                Assert.Contains("name=\"ip_ichext\"", registry);
                Assert.Contains("melsania.exe started with [regdrv]", machine.Records);
                Assert.Contains("browser opened https://www.vendor.example/installed/?iid=", machine.Records);
            }
        }

        [Fact]
        public void UpdateSwitchesToANewRevisionOnly() {
            using (var machine = new Machine()) {
                // Without PackageRevision, the server reports the package's own Melsania.dll
                // version, so nothing is downloaded and cur is never created.
                Assert.Contains("[NOOP] new version not available", machine.Job("", "update"));
                Assert.False(Directory.Exists(Path.Combine(machine.ProgramFiles, "Melsania\\cur")));

                // "2.0" never equals a four-part assembly version, so the server always sends the
                // package.
                machine.PackageRevision = "2.0";
                machine.Job("", "update");
                // The first update with 2.0 creates cur. Only the second finds a current folder to
                // rename to old.
                var output = machine.Job("", "update");

                Assert.Contains("Renaming current to old", output);
                Assert.True(File.Exists(Path.Combine(machine.ProgramFiles, "Melsania\\old", "installer.exe")));
                Assert.True(File.Exists(Path.Combine(machine.ProgramFiles, "Melsania\\cur", "installer.exe")));
            }
        }

        [Fact]
        public void UninstallGathersStepFailuresAsWarningsAndGoesOn() {
            using (var machine = new Machine()) {
                machine.PackageRevision = "2.0";
                // An update is run first so that there is an installation to remove.
                machine.Job("", "update");

                // "No" declines the reboot, so no shutdown command is recorded.
                machine.Job("No", "uninstall");

                var records = machine.Records;
                // Mono has no ServiceController.GetDevices, so stopping the driver fails here.
                Assert.Contains("server got notification: Successful uninstall, warnings: dud: System.NotImplementedException", records);
                // On Unix the path joins with "/".
                Assert.Contains("MoveFileEx pending until reboot: " + machine.ProgramFiles + "/Melsania -> (delete)", records);
                Assert.Contains("browser opened https://www.product-site.example/uninstalled/?iid=", records);
                Assert.DoesNotContain("cmd /C shutdown", records);
                var registry = machine.Registry;
                Assert.DoesNotContain("boot-start", registry);
                Assert.DoesNotContain(UninstallStringValue, registry);
                Assert.DoesNotContain("name=\"iuid\"", registry);
                Assert.False(File.Exists(Path.Combine(machine.Root, "tasks", "EasyAdBlocker")));
            }
        }

        [Fact]
        public void DriverUninstallWritesItsLogOnTheDesktop() {
            using (var machine = new Machine()) {
                machine.Job("", "imtca1_driver_uninstall");

                var log = File.ReadAllText(Path.Combine(machine.Root, "home", "Desktop", "melsania-und.log"));
                Assert.StartsWith("Launch", log);
                Assert.Contains("[INFO] * un-registering driver", log);
                Assert.Contains("weabapi unregistered driver melsania", machine.Records);
            }
        }

        [Fact]
        public void OldAndNewUpdaterTasksAreCreated() {
            using (var machine = new Machine()) {
                machine.Job("", "imtca3_task_oldnew_i14");

                var updater = Path.Combine(machine.ProgramFiles, "Melsania\\cur/installer.exe");
                Assert.Contains("/SC HOURLY /TN EABVecchio /TR '" + updater + "' update", File.ReadAllText(Path.Combine(machine.Root, "tasks", "EABVecchio")));
                // The task XML is written as UTF-16, so it is decoded as Unicode. The EABVecchio
                // file is read as plain text.
                var task = Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(machine.Root, "tasks", "EasyAdBlocker")));
                Assert.Contains("<Command>\"" + updater + "\"</Command>", task);
                Assert.Contains("<Arguments>update</Arguments>", task);
                Assert.Contains("<URI>\\EasyAdBlocker</URI>", task);
            }
        }

        [Fact]
        public void RebootDialogYesAsksForARestart() {
            using (var machine = new Machine()) {
                machine.Job("Yes", "imtcsaa2_reboot_dialog");

                Assert.Contains("cmd /C shutdown -r -t 2", machine.Records);
            }
        }

        [Fact]
        public void NoopRunsAndAnUnknownArgumentIsNotified() {
            using (var machine = new Machine()) {
                Assert.Contains("Starting noop", machine.Job("", "noop"));
                machine.Job("", "bogus");

                // The exception type name and its message follow each other with no separator in
                // between.
                Assert.Contains("server got notification: Failed task: System.ExceptionUnknown argument bogus;;;", machine.Records);
            }
        }

        [Fact]
        public void SecondInstallerExitsWhileOneRuns() {
            using (var machine = new Machine())
            using (var first = machine.StartJob("", Path.Combine(Machine.Stubs, "bin", "installer"))) {
                Assert.Contains("*** Installing", first.StandardOutput.ReadLine());
                try {
                    Assert.Contains("Another instance already running, exiting", machine.Job("", "noop"));
                } finally {
                    // The kill runs in finally, so a failed assertion does not leave the first
                    // instance running.
                    first.Kill();
                }
            }
        }
    }
}
