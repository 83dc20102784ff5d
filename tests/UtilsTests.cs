using System;
using System.Security.Cryptography;
using System.Text;
using Melsania;
using Xunit;

namespace tests {
    public class UtilsTests {

        [Fact]
        public void FiltersOnlyListedProcessesByFileName() {
            var list = new[] { "chrome.exe", "firefox.exe" };
            Assert.True(ProcessUtils.FilteringEnabledForProcess("C:\\Program Files\\Google\\CHROME.EXE", list));
            Assert.True(ProcessUtils.FilteringEnabledForProcess("firefox.exe", list));
            Assert.False(ProcessUtils.FilteringEnabledForProcess("C:\\chrome.exe\\edge.exe", list));
        }

        [Fact]
        public void Md5HashIsUppercaseHex() {
            using (var md5 = MD5.Create()) {
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", HashUtils.GetMD5StringHash(md5.ComputeHash(Encoding.ASCII.GetBytes("abc"))));
            }
        }

        [Fact]
        public void RequestCarriesTheInstallationHeaders() {
            var request = HttpUtils.CreateRequest("http://127.0.0.1:1/notify", true);

            Assert.StartsWith("http://127.0.0.1:1/notify?t=", request.RequestUri.ToString());
            Assert.Equal(Configuration.FILTER_REQUEST_HEADER, request.UserAgent);
            Assert.Equal(Configuration.GetRevisionNumber(), request.Headers[HttpUtils.RequestHeaderRevision]);
            Assert.Equal(Configuration.GetOSVersion(), request.Headers[HttpUtils.RequestHeaderOsVersion]);
            Assert.Equal(Environment.Is64BitOperatingSystem.ToString(), request.Headers[HttpUtils.RequestHeaderBitness]);
            Assert.Equal(RegistryUtils.GetSetInstanceId(), request.Headers[HttpUtils.RequestHeaderInstanceId]);
            Assert.Equal(10000, request.Timeout);
            Assert.Equal("http://127.0.0.1:1/update", HttpUtils.CreateRequest("http://127.0.0.1:1/update", false).RequestUri.ToString());
        }
    }
}
