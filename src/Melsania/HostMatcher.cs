using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Melsania {

    /// <summary>
    /// Stores host names as a trie of reversed characters, so a stored "example.com" can also cover
    /// "a.example.com". Every node is a Dictionary&lt;char, Object&gt;. A '%' key marks the end of
    /// a stored host and holds that host's data dictionary.
    /// </summary>
    public class HostMatcher {
        private const char HostMatchStopCharacter = '%';

        public HostMatcher(string hostsFilePath)
            : this(File.ReadAllLines(hostsFilePath, Encoding.UTF8)) {
        }

        /// <summary>
        /// Root of the reversed-character trie. Every value below it is itself a
        /// Dictionary&lt;char, Object&gt;.
        /// </summary>
        private readonly Dictionary<char, Object> _idxHostnames = new Dictionary<char, Object>();

        public HostMatcher(String[] hosts) {
            IndexHosts(hosts, _idxHostnames);
        }

        public HostMatcher() {
        }

        /// <summary>
        /// Tries the name as given, then with a leading "#", so an entry stored with a leading "#"
        /// can match too. The "#" is stripped from the result. When nothing matches, the input
        /// comes back unchanged.
        /// </summary>
        public string GetMatch(string hostname) {
            var hostnames = new string[] { hostname, "#" + hostname };
            foreach (var h in hostnames) {
                var matchResult = HostMatchesData(h);
                if (matchResult.Matches) {
                    return GetMatchFromMatchResult(matchResult);
                }
            }
            return hostname;
        }

        protected string GetMatchFromMatchResult(MatchResult matchResult) {
            // Index is the last matched position in the reversed subject, so Index + 1 characters
            // are kept. For example, "a.example.com" matched by "example.com" keeps "moc.elpmaxe",
            // which reverses to "example.com".
            var substring = matchResult.ReversedSubject.Substring(0, Math.Min(matchResult.Index + 1, matchResult.ReversedSubject.Length));
            return StringUtils.ReverseArray(substring.Replace("#", ""));
        }

        public bool IsEmpty() {
            return _idxHostnames.Count < 1;
        }

        public bool HostMatches(string hostname) {
            return HostMatchesData(hostname).Matches;
        }

        /// <summary>
        /// Returns the stored hosts that equal the name or sit on a dot boundary of it, ordered
        /// from the deepest match outward. A null name or one shorter than three characters gives
        /// an empty list.
        /// </summary>
        public List<MatchResult> HostMatchesDataList(String hostname) {
            if (hostname == null || hostname.Length < 3) {
                return new List<MatchResult>();
            }

            var matchedResults = new List<MatchResult>();

            var reversedSubject = StringUtils.ReverseArray(hostname);

            HostMatch hostMatch = MaxCommonIndex(reversedSubject);

            while (hostMatch != null) {

                var matchIndex = hostMatch.MatchIndex;

                // A negative index means this level has no usable match, so only its wider match
                // is checked.
                if (matchIndex < 0) {
                    hostMatch = hostMatch.WiderMatch;
                    continue;
                }

                // The match covers the whole reversed name, so the host was stored exactly.
                if (matchIndex == reversedSubject.Length - 1) {
                    matchedResults.Add(new MatchResult(true, matchIndex, reversedSubject, hostMatch.LastLevelData));
                }
                else if (reversedSubject.Length > matchIndex + 1
                        && reversedSubject[matchIndex + 1] == '.') {
                    // hostname is *.eample.com, and the website was http://dddd.example.com
                    matchedResults.Add(new MatchResult(true, matchIndex, reversedSubject, hostMatch.LastLevelData));
                }
                hostMatch = hostMatch.WiderMatch;
            }

            return matchedResults;
        }

        /// <summary>
        /// The first entry is the most specific match, because the list is built from the deepest
        /// match outward.
        /// </summary>
        public MatchResult HostMatchesData(String hostname) {
            var matchResultList = HostMatchesDataList(hostname);

            if (matchResultList == null || matchResultList.Count < 1) {
                return MatchResult.NoMatchInstance();
            }

            return matchResultList[0];
        }

        /// <summary>
        /// The hook receives the data dictionary under the end marker. Indexing the same name again
        /// passes the same dictionary, so data can be attached per host.
        /// </summary>
        public void IndexHost(string hostname, Func<Dictionary<char, object>, Object> perHostHook) {
            IndexHosts(new string[] { hostname }, _idxHostnames, perHostHook);
        }

        public void IndexHost(string hostname) {
            IndexHost(hostname, null);
        }

        public void RemoveHost(string hostname) {
            // Only a fully matched stored host is removed. Nodes are pruned from the end marker
            // back toward the root until a node still has other children.
            HostMatch hostMatch = MaxCommonIndex(StringUtils.ReverseArray(hostname));
            if (!hostMatch.HasMatches()) {
                return;
            }

            // After this reverse, index 0 is the deepest node and the last entry is the root.
            hostMatch.Matches.Reverse();
            var matchIndex = hostMatch.MatchIndex;

            if (matchIndex != hostname.Length - 1) { // not a full match
                return;
            }

            for (int i = 0; i < hostMatch.Matches.Count - 1; i++) { // -1, we dont want the last entry (that is the host definition dict)

                HostMatchEntry hme = hostMatch.Matches[i];
                if (i == 0) {
                    // The end marker is dropped first so that the node may become empty and
                    // prunable.
                    hme.CurrentLevel.Remove(HostMatchStopCharacter);
                }

                // A node with other children still belongs to other hosts, so pruning stops here.
                if (hme.CurrentLevel.Count > 0) {
                    break;
                }
                var childHme = hostMatch.Matches[i + 1];
                if (hme.MatchChar.HasValue) {
                    childHme.CurrentLevel.Remove(hme.MatchChar.Value);
                }
            }

        }

        public List<string> RebuildList() {
            var result = new List<string>();
            RebuildListInternal(_idxHostnames, result, "");
            return result;
        }

        private void RebuildListInternal(Dictionary<char, Object> index, List<string> result, String currentString) {
            foreach (var key in index.Keys) {
                if (key == HostMatchStopCharacter) {
                    result.Add(StringUtils.ReverseArray(currentString));
                    continue;
                }
                RebuildListInternal((Dictionary<char, Object>)index[key], result, currentString + key);
            }
        }

        private void IndexHosts(String[] rawHosts, Dictionary<char, Object> indexedHostnames) {
            IndexHosts(rawHosts, indexedHostnames, null);
        }

        private void IndexHosts(String[] rawHosts, Dictionary<char, Object> indexedHostnames, Func<Dictionary<char, Object>, Object> perHostHook) {
            foreach (var hostname in rawHosts) {

                // Keys are stored lowercase, and lookups do not lowercase their input, so callers
                // must pass lowercase names to match.
                var reversedHost = StringUtils.ReverseArray(hostname).ToLowerInvariant();
                var currentLevel = indexedHostnames;
                Object lastLevel;
                foreach (var ch in reversedHost) {
                    if (!currentLevel.ContainsKey(ch)) {
                        currentLevel[ch] = new Dictionary<char, Object>();
                    }
                    currentLevel = (Dictionary<char, Object>)currentLevel[ch];
                }
                // Indexing a host that already exists reuses its data dictionary rather than
                // replacing it.
                if (!currentLevel.ContainsKey(HostMatchStopCharacter)) {
                    lastLevel = new Dictionary<char, Object>();
                    currentLevel[HostMatchStopCharacter] = lastLevel; // adding a marker to the end, there are no child nodes anymore, and there should not be any
                } else {
                    lastLevel = currentLevel[HostMatchStopCharacter];
                }
                if (perHostHook != null) {
                    perHostHook((Dictionary<char, Object>)lastLevel);
                }
            }
        }
        /// <summary>
        /// Walks the reversed name down the trie as far as it matches. When a '.' is reached at a
        /// node that ends a stored host, that shorter host is kept as the wider match, and each such
        /// host keeps the one before it as its own wider match.
        /// </summary>
        private HostMatch MaxCommonIndex(String hostname) {
            HostMatch widerMatch = null;
            var hostMatchArray = new List<HostMatchEntry>();
            var matchIndex = -1;
            var rootCurrentLevel = _idxHostnames;
            hostMatchArray.Add(new HostMatchEntry(rootCurrentLevel, null));
            for (int i = 0; i < hostname.Length; i++) {
                var ch = hostname[i];
                if (ch == '.' && rootCurrentLevel.ContainsKey(HostMatchStopCharacter)) {
                    // The copy freezes the path at this point, so later additions to
                    // hostMatchArray do not change the wider match.
                    var clonedMatchArray = new List<HostMatchEntry>();
                    for (int j = 0; j < hostMatchArray.Count; j++) {
                        clonedMatchArray.Add(hostMatchArray[j]);
                    }
                    // i - 1 is the last character before the dot.
                    widerMatch = new HostMatch(i - 1, clonedMatchArray, (Dictionary<char, Object>)rootCurrentLevel[HostMatchStopCharacter], widerMatch);
                }
                if (!rootCurrentLevel.ContainsKey(ch)) {
                    break;
                }
                rootCurrentLevel = (Dictionary<char, Object>)rootCurrentLevel[ch];
                hostMatchArray.Add(new HostMatchEntry(rootCurrentLevel, ch));
                matchIndex = i;
            }
            if (rootCurrentLevel.ContainsKey(HostMatchStopCharacter)) {
                // The walk stopped at a dot after this same host, which is then already the wider match.
                if (widerMatch != null && widerMatch.MatchIndex == matchIndex) {
                    return widerMatch;
                }
                return new HostMatch(matchIndex, hostMatchArray, (Dictionary<char, Object>)rootCurrentLevel[HostMatchStopCharacter], widerMatch);
            }
            if (widerMatch != null) {
                return widerMatch;
            }
            // A node with no children and no end marker still reports the matched length, but it
            // carries no host data.
            if (rootCurrentLevel.Count == 0) { // this host was all matches
                return new HostMatch(matchIndex, hostMatchArray, null);
            }
            return new HostMatch(-1, null, null); // no match
        }

        private class HostMatch {
            public int MatchIndex { get; private set; }
            public List<HostMatchEntry> Matches { get; private set; }
            public Dictionary<char, Object> LastLevelData { get; private set; }
            public HostMatch WiderMatch { get; private set; }
            public HostMatch(int matchIndex, List<HostMatchEntry> matches, Dictionary<char, Object> lastLevelData) {
                MatchIndex = matchIndex;
                Matches = matches;
                LastLevelData = lastLevelData;
            }
            public HostMatch(int matchIndex, List<HostMatchEntry> matches, Dictionary<char, Object> lastLevelData, HostMatch widerMatch) {
                MatchIndex = matchIndex;
                Matches = matches;
                LastLevelData = lastLevelData;
                WiderMatch = widerMatch;
            }

            public bool HasMatches() {
                return this.MatchIndex > -1 && this.Matches != null && Matches.Count > 0;
            }
        }

        /// <summary>
        /// Index is the position of the last matched character within ReversedSubject.
        /// </summary>
        public class MatchResult {
            public bool Matches { get; private set; }
            public int Index { get; private set; }
            public string ReversedSubject { get; private set; }
            public Dictionary<char, object> MatchLastLevelData { get; private set; }

            public MatchResult(bool matches, int index, string reversedSubject, Dictionary<char, object> matchLastLevelData) {
                Matches = matches;
                Index = index;
                ReversedSubject = reversedSubject;
                MatchLastLevelData = matchLastLevelData;
            }

            public static MatchResult NoMatchInstance() {
                return new MatchResult(false, 0, null, null);
            }
        }

        private class HostMatchEntry {
            public Dictionary<char, Object> CurrentLevel { get; private set; }
            public char? MatchChar { get; private set; }
            public HostMatchEntry(Dictionary<char, Object> currentLevel, Nullable<char> matchChar) {
                CurrentLevel = currentLevel;
                MatchChar = matchChar;
            }
        }
    }
}
