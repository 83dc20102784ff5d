using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melsania;
using Xunit;

namespace tests {
    public class HostMatcherTests {

        [Fact]
        public void IndexesMatchesRemovesAndRebuildsHosts() {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "example.com", "ads.example.net" });
            var matcher = new HostMatcher(file);
            matcher.IndexHost("tracker.org", data => data['n'] = "tracked");

            Assert.False(matcher.IsEmpty());
            Assert.Equal("example.com", matcher.GetMatch("a.example.com"));
            Assert.True(matcher.HostMatches("ads.example.net"));
            Assert.Equal("tracked", matcher.HostMatchesData("www.tracker.org").MatchLastLevelData['n']);
            Assert.Equal(new List<string> { "example.com", "ads.example.net", "tracker.org" }, matcher.RebuildList());

            matcher.RemoveHost("example.com");
            matcher.RemoveHost("ads.example.net");
            matcher.RemoveHost("tracker.org");
            Assert.True(matcher.IsEmpty());
        }

        [Fact]
        public void MatchesSubdomainsOnlyOnADotBoundaryDeepestFirst() {
            var matcher = new HostMatcher(new[] { "example.com", "b.example.com" });

            // For example, "a.b.example.com" reversed is "moc.elpmaxe.b.a". A match with Index 12
            // covers its first 13 chars, "moc.elpmaxe.b", which reverses to "b.example.com".
            var matches = matcher.HostMatchesDataList("a.b.example.com");
            Assert.Equal(new[] { "b.example.com", "example.com" },
                matches.Select(m => StringUtils.ReverseArray(m.ReversedSubject.Substring(0, m.Index + 1))));
            Assert.Equal("example.com", matcher.GetMatch("x.example.com"));
            Assert.False(matcher.HostMatches("notexample.com"));
            Assert.False(matcher.HostMatches("example.co"));
            // With no match, GetMatch gives back the name it was asked about.
            Assert.Equal("notexample.com", matcher.GetMatch("notexample.com"));
        }

        [Fact]
        public void RemovingAHostKeepsItsSiblingsAndPartialNames() {
            var matcher = new HostMatcher(new[] { "example.com", "b.example.com", "xample.com" });

            matcher.RemoveHost("b.example.com");
            // "ample.com" was never stored, so removing it leaves "xample.com" and "example.com"
            // in place.
            matcher.RemoveHost("ample.com");

            // The names are sorted before comparing, since only the set of remaining hosts is
            // checked, not the order RebuildList gives after removals.
            Assert.Equal(new[] { "example.com", "xample.com" }, matcher.RebuildList().OrderBy(h => h));
            // Once b.example.com is gone, its own name falls back to the parent host.
            Assert.Equal("example.com", matcher.GetMatch("b.example.com"));
        }
    }
}
