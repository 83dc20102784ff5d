using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using installer;
using Melsania;
using Xunit;

namespace tests {
    public class InstallerRuleTests {

        [Fact]
        public void PackageWhoseBodyAndMd5HeaderDifferIsRefused() {
            var url = "http://127.0.0.1:" + new Random().Next(40000, 50000) + "/";
            using (var listener = new HttpListener()) {
                listener.Prefixes.Add(url);
                listener.Start();
                var answer = new Thread(() => {
                    var context = listener.GetContext();
                    context.Response.Headers["melsania-updaval"] = "2.0";
                    context.Response.Headers["melsania-updmd5"] = "00000000000000000000000000000000";
                    var body = new byte[] { 1, 2, 3 };
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                answer.Start();
                Environment.SetEnvironmentVariable(Configuration.ServerUrlVariable, url.TrimEnd('/'));
                try {
                    var error = Assert.Throws<Exception>(() => Installer.InstallUpdateInternal(false, false));
                    Assert.Equal("Response body MD5 != response header MD5", error.Message);
                } finally {
                    Environment.SetEnvironmentVariable(Configuration.ServerUrlVariable, null);
                }
                answer.Join();
            }
        }

        [Fact]
        public void FailedMovesEndInAMoveDelayedUntilReboot() {
            var machine = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid());
            Directory.CreateDirectory(machine);
            Environment.SetEnvironmentVariable("ProgramFiles", machine);
            Environment.SetEnvironmentVariable("STUBS_STATE", machine);
            var errors = new List<string>();
            EventHandler<LogEventArgs> onLog = (sender, e) => { if (e.Level == "ERROR") errors.Add(e.Message); };
            Logger.Instance.LogAvailable += onLog;
            try {
                Assert.False(Installer.SwitchFolders(true));
            } finally {
                Logger.Instance.LogAvailable -= onLog;
            }

            Assert.Equal(Configuration.UPDATER_INSTALL_MOVE_DELAYS.Length + 1, errors.Count);
            var root = Path.Combine(machine, "Melsania");
            Assert.Contains("MoveFileEx pending until reboot: " + root + "\\new -> " + root + "\\cur",
                File.ReadAllText(Path.Combine(machine, "records.log")));
        }
    }
}
