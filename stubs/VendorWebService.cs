// Stand-in for the vendor's web service (the real one cannot be reached here): a small HTTP server
// on 127.0.0.1, on a free port chosen at start. It serves firmware lists per customer, key and
// device class, the firmware and driver files themselves (with their MD5), takes update reports as
// POSTed form fields, answers the program's version check and the driver request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceUpdaterLibrary.Models;
using Newtonsoft.Json;

namespace Stubs
{
    public class VendorWebService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, List<FirmwareRequestData>> firmwareLists = new Dictionary<string, List<FirmwareRequestData>>();
        private readonly Dictionary<string, object> drivers = new Dictionary<string, object>();
        private readonly List<NameValueCollection> reports = new List<NameValueCollection>();

        public VendorWebService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        /// <summary>
        /// The keys the service accepts; any other key is refused.
        /// </summary>
        public HashSet<string> Keys { get; } = new HashSet<string>();

        /// <summary>
        /// While reset, requests wait for their answer.
        /// </summary>
        public ManualResetEventSlim Answering { get; } = new ManualResetEventSlim(true);

        public string CurrentVersion { get; set; }
        public string DownloadLink { get; set; }

        public IReadOnlyList<NameValueCollection> Reports { get { lock (reports) return reports.ToList(); } }

        /// <summary>
        /// Serves (or replaces) a file under files/.
        /// </summary>
        public string AddFile(string name, byte[] content)
        {
            lock (files) files[name] = content;
            return Url + "files/" + name;
        }

        public FirmwareRequestData AddFirmware(string customer, string key, string deviceClass, string version, byte[] file, string fileName, bool recommended = false, string changelog = null)
        {
            var entry = new FirmwareRequestData
            {
                Customer = customer,
                Version = version,
                FirmwareFilename = fileName,
                FirmwareDownload = AddFile(fileName, file),
                FirmwareHash = Md5(file),
                Recommended = recommended ? "true" : "false",
                ChangelogText = changelog
            };
            lock (firmwareLists)
            {
                var listKey = customer + "|" + key + "|" + deviceClass;
                if (!firmwareLists.ContainsKey(listKey))
                    firmwareLists[listKey] = new List<FirmwareRequestData>();
                firmwareLists[listKey].Add(entry);
            }
            return entry;
        }

        public void AddDriver(string key, string vendorId, string productId, string fileName, byte[] package)
        {
            var answer = new { DownLoadLink = AddFile(fileName, package), DriverHash = Md5(package) };
            lock (drivers) drivers[key + "|" + vendorId + "|" + productId] = answer;
        }

        public void Dispose() => listener.Close();

        private static string Md5(byte[] content)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                Answering.Wait();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            byte[] body;

            if (path.StartsWith("/files/", StringComparison.Ordinal))
            {
                lock (files)
                    files.TryGetValue(path.Substring("/files/".Length), out body);
            }
            else if (path == "/firmware.php")
            {
                if (!Keys.Contains(query["auth"] ?? ""))
                {
                    response.StatusCode = 403;
                    return;
                }
                lock (firmwareLists)
                {
                    firmwareLists.TryGetValue(query["cnr"] + "|" + query["auth"] + "|" + query["type"], out var list);
                    body = Json(list ?? new List<FirmwareRequestData>());
                }
            }
            else if (path == "/deviceDriver.php")
            {
                if (!Keys.Contains(query["auth"] ?? ""))
                {
                    response.StatusCode = 403;
                    return;
                }
                object answer;
                lock (drivers)
                    drivers.TryGetValue(query["auth"] + "|" + query["vid"] + "|" + query["pid"], out answer);
                body = Json(answer ?? new object());
            }
            else if (path == "/SoftwareUpdate.php")
            {
                var answer = new Dictionary<string, string>();
                if (CurrentVersion != null) answer["CurrentVersion"] = CurrentVersion;
                if (DownloadLink != null) answer["DownLoadLink"] = DownloadLink;
                body = Json(answer);
            }
            else if (path == "/report.php" && request.HttpMethod == "POST")
            {
                string form;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    form = reader.ReadToEnd();
                var fields = new NameValueCollection();
                foreach (var pair in form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split(new[] { '=' }, 2);
                    fields.Add(Unescape(parts[0]), parts.Length > 1 ? Unescape(parts[1]) : "");
                }
                lock (reports) reports.Add(fields);
                body = Encoding.UTF8.GetBytes("OK");
            }
            else
                body = null;

            if (body == null)
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

        private static string Unescape(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
    }
}
