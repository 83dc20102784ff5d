// Stand-in for the vendor's update and error notification server, listening on a local address.
// /update and /update-backup serve a package zipped from a folder, with the headers the installer
// reads, unless an update request (melsania-force False) already has the package's revision;
// /notify records each error notification's melsania-erms header in the records file.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace UpdateServer
{
    public class UpdateServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _packageFolder;
        private readonly string _revision;
        private readonly string _countryCode;
        private readonly string _recordsFile;

        /// <summary>
        /// Without a revision, the package's revision is the version of the Melsania.dll it holds.
        /// </summary>
        public UpdateServer(string prefix, string packageFolder, string recordsFile, string revision, string countryCode)
        {
            _listener.Prefixes.Add(prefix);
            _packageFolder = packageFolder;
            _recordsFile = recordsFile;
            _revision = revision ?? AssemblyName.GetAssemblyName(Path.Combine(packageFolder, "Melsania.dll")).Version.ToString();
            _countryCode = countryCode;
        }

        /// <summary>
        /// Arguments: the prefix to listen on, the package folder, the records file; the package
        /// revision and the country code come from PACKAGE_REVISION and COUNTRY_CODE.
        /// </summary>
        public static void Main(string[] args)
        {
            new UpdateServer(args[0], args[1], args[2], Environment.GetEnvironmentVariable("PACKAGE_REVISION"),
                Environment.GetEnvironmentVariable("COUNTRY_CODE") ?? "IT").Start();
            Console.WriteLine("listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            using (var response = context.Response)
            {
                var request = context.Request;
                switch (request.Url.AbsolutePath)
                {
                    case "/update":
                    case "/update-backup":
                        ServeUpdate(request, response);
                        break;
                    case "/notify":
                        File.AppendAllText(_recordsFile, "server got notification: " + request.Headers["melsania-erms"] + Environment.NewLine);
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
            }
        }

        private void ServeUpdate(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["melsania-force"] == bool.FalseString && request.Headers["melsania-revision"] == _revision)
            {
                return;
            }
            var package = ZipFolder();
            using (var md5 = MD5.Create())
            {
                response.Headers["melsania-updmd5"] = BitConverter.ToString(md5.ComputeHash(package)).Replace("-", "");
            }
            response.Headers["melsania-updaval"] = _revision;
            response.Headers["melsania-cncode"] = _countryCode;
            response.OutputStream.Write(package, 0, package.Length);
        }

        private byte[] ZipFolder()
        {
            var root = Path.GetFullPath(_packageFolder);
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    {
                        var name = file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                        using (var entry = zip.CreateEntry(name).Open())
                        using (var content = File.OpenRead(file))
                        {
                            content.CopyTo(entry);
                        }
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
