using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace tests {

    /// <summary>
    /// A folder prepared by stubs/machine as the stand-in Windows machine, on which installer jobs
    /// run through JobHost in processes of their own, each against an update server stand-in.
    /// </summary>
    public sealed class Machine : IDisposable {
        public static readonly string Stubs = Environment.GetEnvironmentVariable("STUBS");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid());

        /// <summary>The revision the server gives its package; null for the installer's own.</summary>
        public string PackageRevision;

        private readonly List<UpdateServer.UpdateServer> _servers = new List<UpdateServer.UpdateServer>();

        public Machine() {
            using (var prepare = Process.Start("bash", "\"" + Path.Combine(Stubs, "machine") + "\" \"" + Root + "\"")) {
                prepare.WaitForExit();
            }
        }

        public string ProgramFiles => Path.Combine(Root, "Program Files");

        public string Records => File.ReadAllText(Path.Combine(Root, "records.log"));

        /// <summary>Every value Mono's registry holds for this machine's user.</summary>
        public string Registry => string.Concat(Directory.GetFiles(Path.Combine(Root, "home", ".mono"), "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText));

        /// <summary>Runs the job and returns its output once it has ended.</summary>
        public string Job(string clicks, params string[] args) {
            using (var process = StartJob(clicks, "mono", args)) {
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(120000), "the job did not end: " + string.Join(" ", args));
                return output.Result;
            }
        }

        /// <summary>Starts the job in tests.exe, run by the program host.</summary>
        public Process StartJob(string clicks, string host, params string[] args) {
            var url = "http://127.0.0.1:" + new Random().Next(20000, 40000);
            var server = new UpdateServer.UpdateServer(url + "/", Path.Combine(Root, "package"), Path.Combine(Root, "records.log"), PackageRevision, "IT");
            server.Start();
            _servers.Add(server);
            var start = new ProcessStartInfo(host, "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tests.exe") + "\" " + string.Join(" ", args)) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Root
            };
            start.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "machine-registry");
            start.EnvironmentVariables["ProgramFiles"] = ProgramFiles;
            start.EnvironmentVariables["TMPDIR"] = Path.Combine(Root, "tmp");
            start.EnvironmentVariables["STUBS_STATE"] = Root;
            start.EnvironmentVariables["MELSANIA_SERVER"] = url;
            start.EnvironmentVariables["CLICK"] = clicks;
            return Process.Start(start);
        }

        public void Dispose() {
            _servers.ForEach(s => s.Stop());
        }
    }
}
