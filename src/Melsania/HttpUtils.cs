using System;
using System.Net;

namespace Melsania {
    public class HttpUtils {

        public const string RequestHeaderRevision = "melsania-revision";
        public const string RequestHeaderOsVersion = "melsania-osversion";
        public const string RequestHeaderBitness = "melsania-64bit";
        public const string RequestHeaderInstanceId = "melsania-iid";

        public static HttpWebRequest CreateRequest(string url, bool forceFresh) {
            // Both the connect and the stream timeouts default to ten seconds.
            return CreateRequest(url, forceFresh, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        public static HttpWebRequest CreateRequest(string url, bool forceFresh, TimeSpan connTimeout, TimeSpan streamTimeout) {
            // When forceFresh is set, the current ticks are appended so each URL differs and no
            // cache can return an earlier response. The suffix always starts with "?", so the url
            // is expected to carry no query string.
            var hwr = (HttpWebRequest)WebRequest.Create(url + (forceFresh ? "?t=" + DateTime.Now.Ticks.ToString() : "") );
            hwr.AutomaticDecompression = DecompressionMethods.GZip;
            hwr.UserAgent = Configuration.FILTER_REQUEST_HEADER;
            hwr.Headers[RequestHeaderRevision] = Configuration.GetRevisionNumber();
            hwr.Headers[RequestHeaderOsVersion] = Configuration.GetOSVersion();
            hwr.Headers[RequestHeaderBitness] = Environment.Is64BitOperatingSystem.ToString();
            // Reading the instance id creates and stores one in the registry on first use.
            hwr.Headers[RequestHeaderInstanceId] = RegistryUtils.GetSetInstanceId();
            hwr.AllowAutoRedirect = true;
            // Timeout bounds getting the response, while ReadWriteTimeout bounds each read or
            // write on the stream.
            hwr.Timeout = (int)connTimeout.TotalMilliseconds;
            hwr.ReadWriteTimeout = (int)streamTimeout.TotalMilliseconds;
            return hwr;
        }
    }
}
