// Stand-in for the application melsania.exe, which is not part of this project: it records the
// arguments it was started with (regdrv, boot-start) in $STUBS_STATE/records.log and exits.
using System;
using System.IO;

namespace MelsaniaApp
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var records = Path.Combine(Environment.GetEnvironmentVariable("STUBS_STATE"), "records.log");
            File.AppendAllText(records, "melsania.exe started with [" + string.Join(" ", args) + "]" + Environment.NewLine);
        }
    }
}
