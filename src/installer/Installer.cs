/*
 * Installs, updates and uninstalls the application from one executable, choosing the operation by
 * the first command-line argument; with no argument it shows the installer window. Install and
 * update share one path: download a zip from a primary or backup URL, check its MD5 against a
 * response header, and unpack it into the "new" folder while keeping the driver binary in memory.
 * That path then closes the running application, replaces the driver file if it changed, and
 * rotates the new, cur and old folders. Last, it registers a logon Run value and a scheduled
 * updater task, writes the uninstall registry entry and start-menu entry, and launches the
 * application. Uninstall undoes these steps, collecting each step's exception under a short key,
 * schedules the folders for deletion at reboot, reports the result and offers a restart. A process
 * id stored in the registry keeps a second installer from running at the same time, and it is
 * cleared when the run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Melsania;

namespace installer
{
    public class Installer
    {
        public const string INSTALLER_EXE_NAME = "installer.exe";
        public const string APPLICATION_EXE_NAME = "melsania.exe";

        private const string UpdaterArgName = "update";
        private const string UninstallArgName = "uninstall";
        private const string SchedulerTaskPlannedName = "EasyAdBlocker";
        /// <summary>
        /// Set once at the start of Main from the registry, before the single-instance check.
        /// </summary>
        private static string InstanceId;

        /// <summary>
        /// DeleteUnregisterDriver treats a return of -1 as failure and only logs it, so uninstall
        /// goes on to stop the service and delete the file.
        /// </summary>
        [DllImport("weabapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int nf_unRegisterDriver(string driverName);

        /// <summary>
        /// A dwFlags of 0 creates a file (not directory) link; the call returns false on failure
        /// and sets no exception.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

        public static string GetApplicationPath()
        {
            return Path.Combine(GetCurrentInstanceFolderPath(), APPLICATION_EXE_NAME);
        }

        public static string GetDriverPath()
        {
            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64; the
            // SysNative alias reaches the real System32\drivers folder instead.
            var sysDir = (Environment.Is64BitOperatingSystem) ? "SysNative" : "System32";
            return Path.Combine("C:\\Windows", sysDir, "drivers", Configuration.GetDriverFilename());
        }

        /// <summary>
        /// Three sibling folders under the installation root: "new" receives the freshly unpacked
        /// version, "cur" is the one that runs, and "old" keeps the previous version until the next
        /// update deletes it.
        /// </summary>
        public static string GetNewInstanceFolderPath()
        {
            return Configuration.GetInstallationRootFolderPath() + "\\new";
        }

        public static string GetCurrentInstanceFolderPath()
        {
            return Configuration.GetInstallationRootFolderPath() + "\\cur";
        }

        public static string GetOldInstanceFolderPath()
        {
            return Configuration.GetInstallationRootFolderPath() + "\\old";
        }

        private static string GetUpdaterPath()
        {
            // The uninstall entry and the scheduled task both point here, so the installer copied
            // into the cur folder is what later runs updates and uninstalls.
            return Path.Combine(GetCurrentInstanceFolderPath(), INSTALLER_EXE_NAME);
        }

        private static string GetStartMenuEntryTargetPath()
        {
            // On Windows 7 the entry is a symbolic link created without an extension; elsewhere it
            // is a .lnk shortcut, so create and delete must agree on this name.
            var fileName = "Easy Ad Blocker";
            if (!IsWin7()) fileName += ".lnk";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", fileName);
        }

        /// <summary>
        /// STA apartment is needed for the WinForms installer window and for the COM shell object
        /// that creates shortcuts.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                InstanceId = RegistryUtils.GetSetInstanceId();
                // The early return happens before the inner try, so its finally does not run and
                // the other installer's pid stays in the registry.
                if (CheckInstallerAlreadyRunning())
                {
                    Logger.Info("Another instance already running, exiting");
                    return;
                }

                try
                {
                    // No argument means an interactive install through the installer form.
                    if (args.Length < 1)
                    {
                        Install();
                        return;
                    }

                    Logger.Info("***\tStarting " + args[0]);
                    switch (args[0])
                    {
                        case UpdaterArgName:
                            Update();
                            break;
                        case UninstallArgName:
                            Uninstall();
                            break;
                        // These arguments run a single step in isolation; "noop" only exercises
                        // the pid check and cleanup.
                        case "imtca1_driver_uninstall":
                            LaunchOperationForTest(DeleteUnregisterDriver);
                            break;
                        case "imtca3_task_oldnew_i14":
                            CreateOldNewTasks();
                            break;
                        case "imtcsaa2_reboot_dialog":
                            ShowRebootDialog();
                            break;
                        case "noop":
                            break;
                        default:
                            // Unknown arguments fall to the outer catch, which logs and reports
                            // them like any other failure.
                            throw new Exception("Unknown argument " + args[0]);
                    }
                }
                finally
                {
                    // Clears the pid for every run that passed the single-instance check; errors
                    // are swallowed so they cannot replace the exception already propagating.
                    try
                    {
                        RemoveInstallerInstanceRunPid();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                // Type name, message and stack trace are sent in one string; NotifyError flattens
                // the stack trace's line breaks.
                NotifyError("Failed task: " + e.GetType().FullName + e.Message +
                            ";;;" + e.StackTrace);
            }
            finally
            {
                // Ends any message loop still running, including after the installer form returns.
                Application.Exit();
            }
        }

        /// <summary>
        /// While the action runs, every log line is also written to a file on the Desktop; the
        /// subscribed handler writes to the writer that is only open inside this using block.
        /// </summary>
        private static void LaunchOperationForTest(Action toLaunch)
        {
            var logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "melsania-und.log");
            using (var sw = new StreamWriter(logFilePath))
            {
                Logger.Instance.LogAvailable +=
                    (sender, eventArgs) => { sw.WriteLine(eventArgs.LogLine); };
                Console.WriteLine("Launc");
                sw.WriteLine("Launch");
                toLaunch.Invoke();
            }
        }

        private static void RemoveInstallerInstanceRunPid()
        {
            RegistryUtils.ClearRegistryInstallerPid();
        }

        /// <summary>
        /// A stored pid counts as a running installer only if a process with that id exists and its
        /// name starts with "installer". If GetProcessById throws because the process is gone, or
        /// the id now belongs to another program, the check falls through. The current pid then
        /// overwrites the stale one, and the method returns false.
        /// </summary>
        private static bool CheckInstallerAlreadyRunning()
        {
            var registryInstallerPid = RegistryUtils.GetRegistryInstallerPid();
            if (registryInstallerPid != null)
            {
                try
                {
                    if (Process.GetProcessById((int)registryInstallerPid).ProcessName.ToLower().StartsWith("installer"))
                        return true;
                }
                catch (Exception)
                {
                }
            }

            RegistryUtils.SetRegistryInstallerPid(Process.GetCurrentProcess().Id);
            return false;
        }

        /// <summary>
        /// Sends the message in a request header to the error-notification URL, which is also used
        /// for success reports. CR is removed and LF becomes "____" because a header value cannot
        /// contain line breaks. Every failure is swallowed, so reporting never throws to the
        /// caller.
        /// </summary>
        public static void NotifyError(string msg)
        {
            msg = msg.Replace("\r", "");
            msg = msg.Replace("\n", "____");
            try
            {
                var webRequest = HttpUtils.CreateRequest(Configuration.BuildErrorNotificationUrl(), true);
                webRequest.Headers["melsania-erms"] = msg;
                // GetResponse sends the request; the response body is not read, and disposing it
                // releases the connection.
                using (webRequest.GetResponse())
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each uninstall warning is appended as a "key: message" line and sent in the success
        /// report. The finally opens the uninstalled page and shows the reboot prompt even when
        /// UninstallInternal throws.
        /// </summary>
        public static void Uninstall()
        {
            Logger.Info("*** Uninstalling");
            try
            {
                var uninstallErrors = new StringBuilder();
                foreach (var pair in UninstallInternal())
                {
                    uninstallErrors.Append(pair.Key).Append(": ").Append(pair.Value).Append("\n");
                }

                NotifyError("Successful uninstall, warnings: " + uninstallErrors);
            }
            finally
            {
                try
                {
                    // Relies on the shell opening the URL in the default browser; a failure to
                    // open it is ignored.
                    Process.Start(GetUninstalledUrl());
                }
                catch (Exception)
                {
                }

                Thread.Sleep(Configuration.UNINSTALL_POPUP_DELAY);
                // A restart is what completes the folder removal, because DeleteApplicationFolders
                // only schedules deletion for the next boot.
                ShowRebootDialog();
            }
        }

        public static void ShowRebootDialog()
        {
            if (MessageBox.Show(
                "To complete the uninstallation of Easy Ad Blocker, your computer must be restarted.\n\n" +
                "Would you like to restart now?", "Easy Ad Blocker Uninstall", MessageBoxButtons.YesNo) ==
                DialogResult.Yes)
                RequestReboot();
        }

        private static void RequestReboot()
        {
            // Runs "shutdown -r -t 2" through a hidden cmd window, restarting the machine two
            // seconds later without further confirmation.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/C shutdown -r -t " + 2
            });
        }

        private static void Update()
        {
            Logger.Info("*** Updating");
            // Passing false selects update behaviour: 30-second download timeouts, the client id
            // header, the update move delays, and no install channel or installed date written.
            InstallUpdateInternal(false, false);
        }

        private static void Install()
        {
            Logger.Info("*** Installing");
            // Throws before any UI is shown; Main's catch then logs the failure and reports it.
            CheckUserPrivilege();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form closes; the form drives the actual installation.
            Application.Run(new SimpleInstaller());
        }

        /// <summary>
        /// Any failure to read the current identity counts as non-admin, so the install is refused
        /// rather than attempted.
        /// </summary>
        private static void CheckUserPrivilege()
        {
            bool bAdmin;
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    bAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                bAdmin = false;
            }


            if (!bAdmin)
            {
                throw new Exception("non-admin user install, canceling");
            }
        }

        /// <summary>
        /// The first three steps and RemoveUninstallEntry are outside any try, so a failure there
        /// ends the uninstall and propagates to the caller. Each remaining step has its own try, so
        /// one failure does not stop the others; its exception is stored under a short key such as
        /// "dud" or "daf". The returned map is empty when all guarded steps succeed.
        /// </summary>
        public static Dictionary<string, Exception> UninstallInternal()
        {
            var exceptions = new Dictionary<string, Exception>();
            DeleteBootStartup();
            RemoveTaskSchedulerEntry();
            // The application is closed before the driver and its files are touched, so it does
            // not hold them open.
            CloseInstance();

            try
            {
                DeleteUnregisterDriver();
            }
            catch (Exception e)
            {
                exceptions["dud"] = e;
            }

            try
            {
                DeleteApplicationFolders();
            }
            catch (Exception e)
            {
                exceptions["daf"] = e;
            }


            try
            {
                DeleteStartMenuLink();
            }
            catch (Exception e)
            {
                exceptions["dsml"] = e;
            }

            try
            {
                DeleteInstallerLogFile();
            }
            catch (Exception e)
            {
                exceptions["dilf"] = e;
            }

            try
            {
                RegistryUtils.DeleteRegistryApplicationInfoKey();
            }
            catch (Exception e)
            {
                exceptions["draik"] = e;
            }

            try
            {
                RegistryUtils.DeleteExtensionTypSuppessorRegKey();
            }
            catch (Exception e)
            {
                exceptions["detsrk"] = e;
            }

            RemoveUninstallEntry();
            return exceptions;
        }

        public static void DeleteStartMenuLink()
        {
            // A missing entry is a no-op, so repeated uninstalls do not fail here.
            if (!File.Exists(GetStartMenuEntryTargetPath()))
            {
                return;
            }

            File.Delete(GetStartMenuEntryTargetPath());
        }

        public static void DeleteInstallerLogFile()
        {
            Logger.DeleteLogFile();
        }

        /// <summary>
        /// Works in three stages. First the driver is unregistered through the native library, and
        /// a failure there is only logged. Next the driver service whose name matches is stopped,
        /// and a failure there is rethrown and leaves the file in place. Last the .sys file is
        /// deleted, and a missing file is logged as a no-op.
        /// </summary>
        public static void DeleteUnregisterDriver()
        {
            Logger.Info("* un-registering driver");
            var lastHr = nf_unRegisterDriver(Configuration.GetDriverName());
            if (lastHr == -1)
            {
                Logger.Error("Failed to unregister driver " + lastHr);
            }

            Logger.Info("* stopping driver");
            // GetDevices returns kernel and file-system driver services, which is where the driver
            // appears; the loop stops at the first name match.
            var services = ServiceController.GetDevices();
            foreach (var s in services)
            {
                if (s.ServiceName.Equals(Configuration.GetDriverName()))
                {
                    try
                    {
                        s.Stop();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to stop driver " + e.Message);
                        throw;
                    }

                    break;
                }
            }

            Logger.Info("* deleting driver file");
            if (File.Exists(GetDriverPath()))
            {
                File.Delete(GetDriverPath());
                return;
            }

            Logger.Info("[noop] driver file missing...");
        }


        /// <summary>
        /// Schedules a whole tree for deletion at the next reboot: subdirectories first, then this
        /// folder's files, then the folder itself. Windows performs pending renames in the order
        /// they were registered, and a directory can only be removed once it is empty. A null
        /// target with DelayUntilReboot means delete; return values are not checked.
        /// </summary>
        private static void PendingDeleteDirectory(string directoryPath)
        {
            foreach (var sd in Directory.GetDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly))
            {
                PendingDeleteDirectory(sd);
            }

            var filesInDirectory = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
            foreach (var file in filesInDirectory)
            {
                NativeMethods.MoveFileEx(file, null, MoveFileFlags.DelayUntilReboot);
            }

            NativeMethods.MoveFileEx(directoryPath, null, MoveFileFlags.DelayUntilReboot);
        }

        private static void DeleteApplicationFolders()
        {
            // The installation root holds the new, cur and old folders, so all three versions are
            // scheduled together.
            PendingDeleteDirectory(Configuration.GetLocalAppFolder());
            PendingDeleteDirectory(Configuration.GetInstallationRootFolderPath());
        }

        public static void RemoveTaskSchedulerEntry()
        {
            Logger.Info("* Removing task scheduler entry");
            // /f deletes without confirmation; the exit code is not checked, so a task that does
            // not exist is not an error.
            LaunchProcess("schtasks.exe", "/delete /TN \"" + SchedulerTaskPlannedName + "\" /f", Configuration.ProcessLaunchMaxDuration);
        }

        /// <summary>
        /// Values under this per-user Run key are started at each logon of the current user.
        /// </summary>
        private const string BootHookRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Removes only the value carrying the task name; an absent key or value returns without
        /// changes.
        /// </summary>
        public static void DeleteBootStartup()
        {
            using (
                var bootKey =
                    Registry.CurrentUser.OpenSubKey(BootHookRegistryKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree)
            )
            {
                Logger.Info("* removing boot hook");
                var keyValue = bootKey?.GetValueNames();
                if (keyValue == null || !keyValue.Contains(SchedulerTaskPlannedName))
                {
                    return;
                }

                bootKey.DeleteValue(SchedulerTaskPlannedName);
            }
        }

        /// <summary>
        /// The timestamp is taken once so the scheduled task, uninstall entry and registry dates
        /// all share the same value. If no new version is available, nothing on disk or in the
        /// registry changes beyond the suppression key. The application is closed before the driver
        /// and folders are replaced. driverUpdated is true only when the driver file was newly
        /// written, and it becomes the "regdrv" launch argument. isInstall also picks the download
        /// timeouts and move retry delays.
        /// </summary>
        public static void InstallUpdateInternal(bool isInstall, bool uinstaller)
        {
            var now = DateTime.Now;
            // Failures are swallowed, so this key never blocks an install or update.
            SetTypSuppressionRegKeySilent();
            var update = CheckDownloadNewVersion(isInstall, out var driverFile, out var cncode);

            if (!update)
            {
                Logger.Info("[NOOP] new version not available");
                return;
            }

            CloseInstance();

            var driverUpdated = InstallUpdateDriver(driverFile, GetDriverPath());
            var switchResult = SwitchFolders(isInstall);
            CreateApplicationFolders();
            SetupBootAndPlannedUpdaterRun(now);
            CreateUninstallEntry(isInstall, now);
            RegistryUtils.TouchLastUpdateDateNonAdmin(now);
            // The country code comes from a response header and is stored only when none exists
            // yet.
            RegistryUtils.SetInstalledCountryCodeIfMissing(cncode);
            // Channel and install date are written on first install only; updates leave them as
            // they were.
            if (isInstall)
            {
                RegistryUtils.SetInstallChannel(uinstaller);
                RegistryUtils.SetInstalledDate(now);
            }

            CreateStartMenuEntry();
            // When SwitchFolders returns false, the cur folder could not be replaced now and the
            // rename waits for reboot, so the new build is started directly from the new folder.
            var path = switchResult ? GetApplicationPath() : Path.Combine(GetNewInstanceFolderPath(), APPLICATION_EXE_NAME);
            LaunchInstance(path, driverUpdated, false);
        }

        private static void SetTypSuppressionRegKeySilent()
        {
            try
            {
                RegistryUtils.ExtensionTypSuppessorRegKeyCheckSet();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reuses the error endpoint, packing OS version and client id into one string with ";;;"
        /// between name and value and "@@@" after each pair; all failures are swallowed.
        /// </summary>
        public static void NotifySuccessfullInstall()
        {
            try
            {
                var os = Configuration.GetOSVersion();
                var cuid = AppDomainUtils.GetCuid();
                NotifyError("SuccessfullInstall_w-data:os;;;" + os + "@@@w-data:cuid;;;" + cuid + "@@@");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// On Windows 7 a symbolic link to the application is created, and a failure is only
        /// logged. Other versions get a .lnk shortcut through the WSH COM object, which throws on
        /// failure. Both use the same target path that DeleteStartMenuLink removes.
        /// </summary>
        public static void CreateStartMenuEntry()
        {
            Logger.Info("* Creating start menu entry");
            if (IsWin7())
            {
                if (!CreateSymbolicLink(GetStartMenuEntryTargetPath(), GetApplicationPath(), 0))
                {
                    Logger.Error("* Failed to create start menu entry");
                }
                return;
            }

            var wsh = new IWshRuntimeLibrary.WshShell();
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(GetStartMenuEntryTargetPath());
            shortcut.Description = "Easy Ad Blocker";
            shortcut.TargetPath = GetApplicationPath();
            shortcut.Save();
        }

        /// <summary>
        /// The argument is "regdrv" when the driver needs registering and "boot-start" for a logon
        /// start; "boot-start" wins if both are set, and it is empty when neither is. Disposing the
        /// Process object only releases its handle; the started application keeps running.
        /// </summary>
        public static void LaunchInstance(string applicationPath, bool driverNeedsRegistration, bool isSystemBoot)
        {
            Logger.Info("* Launching new instance");
            string arg = "";
            if (driverNeedsRegistration)
            {
                arg = "regdrv";
            }

            if (isSystemBoot)
            {
                arg = "boot-start";
            }

            using (var p = new Process())
            {
                p.StartInfo.FileName = applicationPath;
                p.StartInfo.Arguments = arg;
                p.Start();
                Logger.Info("Instance launched");
            }
        }

        public static void RemoveUninstallEntry()
        {
            Logger.Info("START - removing uninstall entry");
            // Opened writable because deleting a subkey requires write access to its parent.
            using (var uninstallRegistryKey = Registry.CurrentUser.OpenSubKey(RegistryUtils.UninstallRegistryParenKeyPath, true))
            {
                if (uninstallRegistryKey == null)
                {
                    throw new Exception("Uninstall registry key not found.");
                }

                // The "B" format gives the GUID in braces, matching the subkey name
                // CreateUninstallEntry uses; DeleteSubKeyTree throws if that subkey is absent.
                uninstallRegistryKey.DeleteSubKeyTree(Configuration.UninstallGuid.ToString("B"));
            }
        }

        /// <summary>
        /// CreateSubKey opens the parent or creates it, then the GUID subkey is opened writable or
        /// created. Display name, uninstall command, version and icon are written only on install,
        /// while InstallDate is refreshed on every install or update. Any failure is wrapped with
        /// the original as its inner exception.
        /// </summary>
        public static void CreateUninstallEntry(bool isInstall, DateTime now)
        {
            Logger.Info("* Creating uninstall entry");
            using (var uninstallRegistryKey = Registry.CurrentUser.CreateSubKey(RegistryUtils.UninstallRegistryParenKeyPath))
            {
                if (uninstallRegistryKey == null)
                {
                    throw new Exception("Uninstall registry key not found.");
                }

                try
                {
                    RegistryKey myUninstallKey = null;
                    try
                    {
                        var guid = Configuration.UninstallGuid.ToString("B");
                        myUninstallKey = uninstallRegistryKey.OpenSubKey(guid, true) ??
                                         uninstallRegistryKey.CreateSubKey(guid, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        if (myUninstallKey == null)
                        {
                            throw new Exception("Unable to create uninstaller, guid " + guid);
                        }

                        if (isInstall)
                        {
                            myUninstallKey.SetValue("DisplayName", "Easy Ad Blocker");
                            // The quoted installer path plus "uninstall" matches the argument Main
                            // dispatches to Uninstall.
                            myUninstallKey.SetValue("UninstallString",
                                "\"" + GetUpdaterPath() + "\" " + UninstallArgName);
                            myUninstallKey.SetValue("ApplicationVersion", Configuration.GetRevisionNumber());
                            myUninstallKey.SetValue("DisplayIcon", GetApplicationPath());
                        }

                        myUninstallKey.SetValue("InstallDate", RegistryUtils.GetInstallUpdateDate(now));
                        Logger.Info("Uninstall entry created");
                    }
                    finally
                    {
                        myUninstallKey?.Close();
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Failure in registering uninstall program information", e);
                }
            }
        }

        /// <summary>
        /// A failure writing the Run value propagates to the caller, while a scheduler failure is
        /// only logged and the install continues.
        /// </summary>
        public static void SetupBootAndPlannedUpdaterRun(DateTime dt)
        {
            HookMelsaniaLaunchAtBoot();

            try
            {
                HookUpdaterToWindowsScheduler(dt);
            }
            catch (Exception e)
            {
                Logger.Error("windows scheduler registration failure " + e.Message);
            }
        }

        public static void HookUpdaterToWindowsScheduler(DateTime dt)
        {
            Logger.Info("* Registering windows scheduler task");
            // Exit code 0 from /Query means a task with this name exists; any other code is taken
            // as absent, and the task is created.
            var queryExitCode = LaunchProcess("schtasks.exe", "/Query /TN \"" + SchedulerTaskPlannedName + "\" /NH", Configuration.ProcessLaunchMaxDuration);
            if (queryExitCode == 0)
            {
                Logger.Info("[NOOP] Task already registered");
                return;
            }

            CreateUpdaterTask(dt);
            Logger.Info("OK - windows scheduler task registered");
        }

        /// <summary>
        /// Creates a second, hourly task with highest run level that calls the updater, then the
        /// regular XML-defined task; both check schtasks' exit code.
        /// </summary>
        public static void CreateOldNewTasks()
        {
            LaunchProcess("schtasks.exe", "/Create /SC HOURLY /TN EABVecchio " +
                                          "/TR \"'" + GetUpdaterPath() + "' update\" " +
                                          "/RL HIGHEST", Configuration.ProcessLaunchMaxDuration, true);
            CreateUpdaterTask(DateTime.Now);
        }

        /// <summary>
        /// The task XML resource is read as UTF-16 text and filled by string.Format, so any literal
        /// brace in it must be doubled. Placeholders 0 to 4 are the updater path, the "update"
        /// argument, the task name, a registration time and a start time cut to the whole minute:
        /// 14:37:52 gives "…T14:37:52" and "…T14:37:00". The temp file is deleted even if schtasks
        /// fails; a failed delete is only logged.
        /// </summary>
        public static void CreateUpdaterTask(DateTime date)
        {
            var dts = date.ToString("yyyy-MM-ddTHH:mm:ss");
            var startDt = date.ToString("yyyy-MM-ddTHH:mm:00");
            var text = Encoding.Unicode.GetString(Properties.Resources.UpdaterTask);
            text = string.Format(text, GetUpdaterPath(), UpdaterArgName, SchedulerTaskPlannedName, dts, startDt);
            var p = Path.Combine(Path.GetTempPath(), "eab-utask.xml");
            try
            {
                File.WriteAllBytes(p, Encoding.Unicode.GetBytes(text));
                // checkExitCode is true, so a rejected task definition throws;
                // SetupBootAndPlannedUpdaterRun catches and logs it.
                LaunchProcess("schtasks.exe", "/Create /TN " + SchedulerTaskPlannedName + " " + "/XML \"" + p + "\"",
                    Configuration.ProcessLaunchMaxDuration, true);
            }
            finally
            {
                try
                {
                    File.Delete(p);
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to delete task file: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs the program hidden and without the shell, waiting until it exits. It returns the
        /// exit code, and with checkExitCode set it throws when the code is not 0.
        /// </summary>
        public static int LaunchProcess(string name, string arguments, TimeSpan durationLimit, bool checkExitCode = false)
        {
            using (var p = new Process())
            {
                p.StartInfo.FileName = name;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
                if (checkExitCode && p.ExitCode != 0)
                {
                    throw new Exception("Process exited with error exit code " + p.ExitCode);
                }
                return p.ExitCode;
            }
        }

        public static void HookMelsaniaLaunchAtBoot()
        {
            // The value is the quoted cur-folder executable plus "boot-start", so the application
            // starts at each logon with that argument.
            var expectedConfiguration = "\"" + GetApplicationPath() + "\" boot-start";
            using (
                var bootKey =
                    Registry.CurrentUser.OpenSubKey(BootHookRegistryKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree)
            )
            {
                Logger.Info("* Hooking at boot (This can take a while, please be patient…)");
                var keyValue = bootKey.GetValue(SchedulerTaskPlannedName);
                // Written only when the stored command differs, so repeated updates leave an
                // identical value untouched.
                if (keyValue != null && keyValue.Equals(expectedConfiguration))
                {
                    Logger.Info("[NOOP] already hooked at boot, noop");
                    return;
                }

                Logger.Info("hooking at boot");
                bootKey.SetValue(SchedulerTaskPlannedName, expectedConfiguration);
            }
        }

        private static void CreateApplicationFolders()
        {
            Logger.Info("* Creating application folders");
            // Directory.CreateDirectory also creates missing parents, so the order of these
            // folders does not matter.
            string[] folders = {
                Configuration.GetLocalAppFolder(), Configuration.GetCertsFolder(),
                Configuration.GetLogsFolderPath()
            };
            foreach (var fld in folders)
            {
                if (!Directory.Exists(fld))
                {
                    Directory.CreateDirectory(fld);
                }
            }
        }

        /// <summary>
        /// Compares MD5 hex strings of the installed file and the new bytes; one MD5 instance
        /// serves both hashes because ComputeHash reinitializes it after each call.
        /// </summary>
        private static bool DriverChanged(byte[] driverFile, string driverPath)
        {
            using (var md5Instance = MD5.Create())
            using (var driverStream = File.OpenRead(driverPath))
            {
                var currentDriverHash =
                    HashUtils.GetMD5StringHash(md5Instance.ComputeHash(driverStream));
                var newDriverHash = HashUtils.GetMD5StringHash(md5Instance.ComputeHash(driverFile));
                return (!currentDriverHash.Equals(newDriverHash));
            }
        }

        /// <summary>
        /// Returns true only when the driver file was missing and has just been written, which
        /// tells the application to register it. When the contents differ, the service is stopped,
        /// the file overwritten and the service restarted, and a failed restart is only logged.
        /// That case, like an unchanged file, returns false. A service still not stopped after 30
        /// seconds throws before anything is written.
        /// </summary>
        public static bool InstallUpdateDriver(byte[] driverFile, string driverPath)
        {
            Logger.Info("* Updating driver file");
            if (!File.Exists(driverPath))
            {
                Logger.Info("Driver missing");
                Logger.Info("Writing driver");
                File.WriteAllBytes(driverPath, driverFile);
                return true;
            }

            if (!DriverChanged(driverFile, driverPath))
            {
                Logger.Info("[NOOP] Driver not changed");
                return false;
            }

            Logger.Info("Driver has changed");
            using (var driverService = new ServiceController(Configuration.GetDriverName()))
            {
                driverService.Stop();
                driverService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                if (driverService.Status != ServiceControllerStatus.Stopped)
                {
                    throw new Exception("the driver did not stop, cannot update it");
                }

                File.WriteAllBytes(driverPath, driverFile);
                try
                {
                    driverService.Start();
                    driverService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                catch (Exception e)
                {
                    Logger.Info("Driver start failed: " + e.Message);
                }
            }

            return false;
        }

        private static string GetUninstalledUrl()
        {
            // Instance id and revision number are escaped with Uri.EscapeDataString so they stay
            // inside their query parameters.
            return "https://www.product-site.example/uninstalled/?iid=" + Uri.EscapeDataString(RegistryUtils.GetSetInstanceId()) + "&revno=" +
                   Uri.EscapeDataString(Configuration.GetRevisionNumber());
        }

        /// <summary>
        /// Deletes old, closes the application, then renames cur to old and new to cur. If cur
        /// cannot be renamed after all retries, the exception propagates. A failed new-to-cur
        /// rename is silent: it is scheduled for the next reboot and false is returned, so the
        /// caller launches from the new folder.
        /// </summary>
        public static bool SwitchFolders(bool isInstall)
        {
            Logger.Info("* Switching folders");
            Logger.Info("Switching folders");
            if (Directory.Exists(GetOldInstanceFolderPath()))
            {
                Logger.Info("Deleting old instance folder");
                Directory.Delete(GetOldInstanceFolderPath(), true);
            }

            // Closed again right before moving, because a running executable locks the folder it
            // lives in.
            CloseInstance();

            if (Directory.Exists(GetCurrentInstanceFolderPath()))
            {
                Logger.Info("Renaming current to old");
                MoveFileAttempts(GetCurrentInstanceFolderPath(), GetOldInstanceFolderPath(), GetUpdateFileOperationAttemptsDelays(isInstall), false, false);
            }

            Logger.Info("Renaming new in cur");
            var result = MoveFileAttempts(GetNewInstanceFolderPath(), GetCurrentInstanceFolderPath(), GetUpdateFileOperationAttemptsDelays(isInstall), true, false);
            if (!result)
            {
                NativeMethods.MoveFileEx(GetNewInstanceFolderPath(), GetCurrentInstanceFolderPath(),
                    MoveFileFlags.DelayUntilReboot);
            }

            return result;
        }

        private static TimeSpan[] GetUpdateFileOperationAttemptsDelays(bool isInstall)
        {
            // Install and update use separate retry delay arrays; MoveFileAttempts derives its
            // attempt count from the chosen array's length.
            return isInstall ? Configuration.UPDATER_INSTALL_MOVE_DELAYS : Configuration.UPDATER_UPDATE_MOVE_DELAYS;
        }

        /// <summary>
        /// Makes delays.Length + 1 attempts, sleeping delays[i] after failed attempt i; with three
        /// delays there are four attempts, and the fourth failure sleeps for zero. Directories are
        /// always moved, and copyFile only applies to files. After the last failure, the last
        /// exception is thrown unless silent is set, in which case false is returned.
        /// </summary>
        private static bool MoveFileAttempts(string source, string target,
            TimeSpan[] attemptsDelays, bool silent, bool copyFile)
        {
            var numAttempts = attemptsDelays.Length + 1;
            var isDir = Directory.Exists(source);
            var success = false;
            Exception ex = null;
            for (var i = 0; i < numAttempts; i++)
            {
                Logger.Info("Renaming " + source + " to " + target + ", attempt " + i);
                var delay = TimeSpan.Zero;
                if (i < attemptsDelays.Length)
                {
                    delay = attemptsDelays[i];
                }

                try
                {
                    if (isDir)
                    {
                        Directory.Move(source, target);
                    }
                    else if (copyFile)
                    {
                        File.Copy(source, target, true);
                    }
                    else
                    {
                        File.Move(source, target);
                    }

                    success = true;
                    break;
                }
                catch (Exception e)
                {
                    Logger.Error(source + " -> " + target + " failed, attempt " + i);
                    Thread.Sleep(delay);
                    ex = e;
                }
            }

            if (success)
                return true;
            if (!silent && ex != null)
                throw ex;
            return false;
        }

        public static void CloseInstance()
        {
            // Closes every process with the application's process name, allowing each up to 30
            // seconds to exit.
            CloseProcess("melsania", TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Each process is first asked to close its main window, and it is killed right away if
        /// that request cannot be sent. Otherwise HasExited is polled five times at a fifth of the
        /// timeout each: 30 seconds gives five checks 6000 ms apart. A process still running after
        /// the last check is killed. An empty process list returns immediately.
        /// </summary>
        public static void CloseProcess(string processName, TimeSpan closeTimeout)
        {
            Logger.Info("Closing processes with name " + processName);
            var processes = Process.GetProcessesByName(processName);
            if (processes.Length < 1)
            {
                Logger.Info("No processes found");
                return;
            }

            foreach (var p in processes)
            {
                Logger.Info("\tclosing pid " + p.Id);
                if (!p.CloseMainWindow())
                {
                    Logger.Info("close failed, killing");
                    p.Kill();
                    p.WaitForExit();
                }

                var closedOnTime = false;
                var delayTries = 5;
                var delayTriesDelay = Convert.ToInt32(closeTimeout.TotalMilliseconds / delayTries);
                for (var i = 0; i < delayTries; i++)
                {
                    if (p.HasExited)
                    {
                        Logger.Info("Process naturally exited");
                        closedOnTime = true;
                        break;
                    }

                    Thread.Sleep(delayTriesDelay);
                }

                if (closedOnTime)
                    continue;
                Logger.Info("Process hanging, kill");
                p.Kill();
                p.WaitForExit();
            }
        }

        /// <summary>
        /// Recreates the target folder empty, then walks the zip's central directory. Names
        /// starting with "." or "/" are rejected, and so is any entry whose full path falls outside
        /// the target folder. Entries under "driver/" are never written to disk; only the one
        /// matching this OS's architecture is copied into memory and returned. If no entry matches,
        /// an empty array is returned.
        /// </summary>
        public static byte[] UnpackNewVersion(string targetFolder, MemoryStream memoryStream)
        {
            if (Directory.Exists(targetFolder))
            {
                Directory.Delete(targetFolder, true);
            }

            Directory.CreateDirectory(targetFolder);
            using (var zip = ZipStorer.Open(memoryStream, FileAccess.Read, false))
            using (var driver = new MemoryStream())
            {
                var dir = zip.ReadCentralDir();
                foreach (var entry in dir)
                {
                    if (entry.FilenameInZip.StartsWith(".") || entry.FilenameInZip.StartsWith("/"))
                    {
                        throw new Exception("Zip entry begins with not-supported character "
                                            + entry.FilenameInZip);
                    }

                    if (entry.FilenameInZip.StartsWith("driver/"))
                    {
                        if (Path.GetFileName(entry.FilenameInZip).Equals(GetDriverNameInZip()))
                        {
                            zip.ExtractFile(entry, driver);
                        }

                        continue;
                    }

                    var filePath = Path.Combine(targetFolder, entry.FilenameInZip);
                    // The separator is appended so a sibling folder sharing the prefix does not
                    // pass. For example, with target C:\r\new, entry "a\..\..\x" resolves to
                    // C:\r\x, which does not start with "C:\r\new\", so it throws.
                    if (!Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(targetFolder) + Path.DirectorySeparatorChar))
                    {
                        throw new Exception("Zip entry is outside the target folder " + entry.FilenameInZip);
                    }

                    // Zip directory entries end with "/" and become folders; every other entry is
                    // extracted as a file.
                    if (filePath.EndsWith("/"))
                    {
                        Directory.CreateDirectory(filePath);
                    }
                    else
                    {
                        zip.ExtractFile(entry, filePath);
                    }
                }

                return driver.ToArray();
            }
        }

        private static string GetDriverNameInZip()
        {
            // Chosen by OS bitness, not process bitness, matching how GetDriverPath picks
            // SysNative.
            var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            return "w10-" + arch + ".sys";
        }

        private static bool IsWin7()
        {
            // NT 6.1 is the Windows 7 kernel version; the check is a substring match on the
            // configured OS string.
            return Configuration.GetOSVersion().Contains("NT 6.1");
        }

        /// <summary>
        /// Makes up to four attempts: 0 and 1 use the primary URL and 2 and 3 the backup. Install
        /// uses 5-second timeouts and update 30 seconds. A response without the availability header
        /// returns null, meaning no update. A successful response returns the whole body, with the
        /// MD5 header value trimmed to null and the country code header as out values. Each failure
        /// records its message and waits 3 seconds. After four failures, one exception lists all
        /// the messages.
        /// </summary>
        public static byte[] GetNewVersion(bool isInstall, out string countryCode, out string responseHeaderHash)
        {
            var requestTimeout = TimeSpan.FromSeconds(30);
            var writeTimeout = TimeSpan.FromSeconds(30);
            if (isInstall)
            {
                requestTimeout = TimeSpan.FromSeconds(5);
                writeTimeout = TimeSpan.FromSeconds(5);
            }

            var errors = new StringBuilder();
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var url = attempt < 2 ? Configuration.BuildSoftwareUpdateUrl() : Configuration.BuildBackupSoftwareUpdateUrl();
                var lastRetry = (attempt == 3);
                var attemptVisible = attempt + 1;
                var webRequest = HttpUtils.CreateRequest(url, false, requestTimeout, writeTimeout);
                // bool.ToString sends "True" or "False"; only updates also send the client id.
                webRequest.Headers["melsania-force"] = isInstall.ToString();
                if (!isInstall)
                {
                    webRequest.Headers["melsania-cuid"] = AppDomainUtils.GetCuid();
                }

                List<IDisposable> disposables = new List<IDisposable>();
                try
                {
                    // Each disposable is registered as soon as it exists, so the finally releases
                    // it even when a later step throws or the method returns from inside the try.
                    var response = (HttpWebResponse)webRequest.GetResponse();
                    disposables.Add(response);
                    if (response.Headers["melsania-updaval"] == null)
                    {
                        countryCode = null;
                        responseHeaderHash = null;
                        return null;
                    }

                    Logger.Info("* Version available, downloading");
                    responseHeaderHash = StringUtils.TrimToNull(response.Headers["melsania-updmd5"]);
                    var stream = response.GetResponseStream();
                    var memoryStream = new MemoryStream();
                    disposables.Add(stream);
                    disposables.Add(memoryStream);
                    stream.CopyTo(memoryStream);
                    countryCode = response.Headers["melsania-cncode"];
                    // The array is copied out before the finally disposes the streams and the
                    // response.
                    return memoryStream.ToArray();
                }
                catch (Exception e)
                {
                    errors.Append(attempt).Append(". ").Append(e.Message).Append("\n");
                    Logger.Info("Installer download attempt " + attemptVisible + " failed" +
                                (lastRetry ? "" : ", trying again in " + 3 + " seconds"));
                    Thread.Sleep(3000);
                }
                finally
                {
                    DisposeDisposables(disposables);
                }
            }

            throw new Exception("Installer failed to download the software version. Errors:\n " + errors);
        }

        /// <summary>
        /// Downloads the package, checks its MD5 against the header value case-insensitively, and
        /// unpacks it into the new folder. It returns the driver bytes and country code, or false
        /// with both null when no version is available. A hash mismatch throws before anything is
        /// unpacked, so the new folder and current install stay untouched.
        /// </summary>
        private static bool CheckDownloadNewVersion(bool isInstall, out byte[] driverContent, out string countryCode)
        {
            Logger.Info("* Version availability check");
            List<IDisposable> disposables = new List<IDisposable>();
            try
            {
                var newVersionCompressed = GetNewVersion(isInstall, out countryCode, out var responseHeaderHash);
                if (newVersionCompressed == null)
                {
                    driverContent = null;
                    countryCode = null;
                    return false;
                }
                Logger.Info("* Version downloaded, checking integrity");
                var md5 = MD5.Create();
                disposables.Add(md5);
                if (!HashUtils.GetMD5StringHash(md5.ComputeHash(newVersionCompressed)).ToLowerInvariant()
                    .Equals(responseHeaderHash.ToLowerInvariant()))
                {
                    throw new Exception("Response body MD5 != response header MD5");
                }

                Logger.Info("* Version is valid, unpacking");
                var newVersionStream = new MemoryStream(newVersionCompressed);
                disposables.Add(newVersionStream);
                driverContent = UnpackNewVersion(GetNewInstanceFolderPath(), newVersionStream);
                return true;
            }
            finally
            {
                DisposeDisposables(disposables);
            }
        }

        /// <summary>
        /// Disposes in reverse order of registration, the way nested using blocks unwind, and keeps
        /// going past failures. It throws one summary exception only after all have been tried.
        /// Thrown from a caller's finally, that exception replaces any exception already
        /// propagating.
        /// </summary>
        private static void DisposeDisposables(List<IDisposable> disposables)
        {
            var disposingThrewExceptions = false;
            for (var i = disposables.Count - 1; i > -1; i--)
            {
                var dd = disposables[i];
                try
                {
                    dd.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Error("Disposable disposing threw exception: " + e.Message);
                    disposingThrewExceptions = true;
                }
            }

            if (disposingThrewExceptions)
            {
                throw new Exception("Disposables disposing threw exception(s)");
            }
        }
    }
}
