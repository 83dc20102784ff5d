using System;
using Melsania;

namespace Examples {

    /// <summary>
    /// A caller of the library, as the application uses it: matches host names against a list of
    /// hosts, removes one, and asks whether a process is filtered. See the README for how to run it.
    /// </summary>
    public class HostMatching {

        public static void Main(string[] args) {
            var matcher = new HostMatcher(new string[] { "example.com", "ads.example.net", "tracker.org" });

            // A subdomain matches its stored host; a name that only ends the same way, without a
            // dot before it, does not.
            foreach (var name in new string[] { "example.com", "www.example.com", "myexample.com", "cdn.ads.example.net", "example.net" }) {
                Console.WriteLine("{0}: {1}", name, matcher.HostMatches(name) ? "matches " + matcher.GetMatch(name) : "no match");
            }

            matcher.RemoveHost("tracker.org");
            Console.WriteLine("after removing tracker.org: {0}", String.Join(", ", matcher.RebuildList()));
            Console.WriteLine("tracker.org: {0}", matcher.HostMatches("tracker.org") ? "matches" : "no match");

            // Only the name after the last backslash counts, lowercased; list entries are lowercase.
            var processes = new string[] { "chrome.exe", "firefox.exe" };
            Console.WriteLine("C:\\Program Files\\Google\\Chrome\\Chrome.exe filtered: {0}",
                ProcessUtils.FilteringEnabledForProcess("C:\\Program Files\\Google\\Chrome\\Chrome.exe", processes));
            Console.WriteLine("notepad.exe filtered: {0}", ProcessUtils.FilteringEnabledForProcess("notepad.exe", processes));
        }
    }
}
