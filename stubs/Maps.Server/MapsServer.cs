// Stand-in for the maker's Maps servers (reachability, update, job statistics and crash report
// servers), which can't be had: a small HTTP server on this machine that answers what the services
// call, serves the update zips of the folder it is given and keeps what it receives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Maps.Server
{
    public class Crash
    {
        public IDictionary<string, string> Fields { get; } = new Dictionary<string, string>();
        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }

    public class MapsServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string updatesFolder;
        private Thread thread;
        private int lastId;

        /// <param name="address">Base address to listen on, such as http://127.0.0.1:39573.</param>
        /// <param name="updatesFolder">Folder of update zips named by version, such as 2.1.0.zip; a zip of
        /// another name is a release that has no version.</param>
        public MapsServer(string address, string updatesFolder)
        {
            listener.Prefixes.Add(address.TrimEnd('/') + "/");
            this.updatesFolder = updatesFolder;
        }

        /// <summary>Method and path of every request, in order.</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        /// <summary>The form fields of each job run time posted.</summary>
        public ConcurrentQueue<IDictionary<string, string>> Jobs { get; } = new ConcurrentQueue<IDictionary<string, string>>();

        public ConcurrentQueue<Crash> Crashes { get; } = new ConcurrentQueue<Crash>();

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "MapsServer" };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
            thread?.Join(TimeSpan.FromSeconds(5));
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Write(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            Requests.Enqueue(request.HttpMethod + " " + path);
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (request.HttpMethod == "GET" && path == "/api")
            {
                Json(response, 200, "{}");
            }
            else if (request.HttpMethod == "GET" && path == "/api/maps/versions/latest")
            {
                var latest = Updates().OrderByDescending(u => u.Key).FirstOrDefault();
                if (latest.Value == null)
                {
                    Json(response, 404, "{}");
                    return;
                }
                var id = Path.GetFileNameWithoutExtension(latest.Value);
                Json(response, 200, "{\"id\":\"" + id + "\"" + (latest.Key == null ? "" : ",\"version\":\"" + id + "\"") + "}");
            }
            else if (request.HttpMethod == "GET" && segments.Length == 5 && path.StartsWith("/api/maps/versions/") && segments[4] == "installer")
            {
                var zip = Updates().Select(u => u.Value).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == segments[3]);
                if (zip == null)
                {
                    Json(response, 404, "{}");
                    return;
                }
                Write(response, 200, "application/zip", File.ReadAllBytes(zip));
            }
            else if (request.HttpMethod == "POST" && path == "/api/maps/jobs")
            {
                Jobs.Enqueue(ReadForm(request));
                Json(response, 200, "{\"job\":{\"id\":\"" + Interlocked.Increment(ref lastId) + "\"}}");
            }
            else if (request.HttpMethod == "POST" && path == "/api/maps/crashes")
            {
                Crashes.Enqueue(ReadCrash(request));
                Json(response, 200, "{\"id\":\"" + Interlocked.Increment(ref lastId) + "\"}");
            }
            else
            {
                Json(response, 404, "{}");
            }
        }

        /// <summary>The update zips of the folder with their versions (null for a name that is not one).</summary>
        private IEnumerable<KeyValuePair<Version, string>> Updates()
        {
            foreach (var file in Directory.GetFiles(updatesFolder, "*.zip"))
            {
                Version.TryParse(Path.GetFileNameWithoutExtension(file), out var version);
                yield return new KeyValuePair<Version, string>(version, file);
            }
        }

        private static IDictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split(new[] { '=' }, 2))
                    .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
            }
        }

        /// <summary>Reads a multipart/form-data body: its text fields and the one file.</summary>
        private static Crash ReadCrash(HttpListenerRequest request)
        {
            var boundary = Encoding.ASCII.GetBytes("--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"'));
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            var crash = new Crash();
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                var partStart = start + boundary.Length + 2; // after the boundary line's CRLF
                var next = IndexOf(body, boundary, partStart);
                if (next < 0)
                {
                    break;
                }
                var headersEnd = IndexOf(body, headerEnd, partStart);
                var headers = Encoding.UTF8.GetString(body, partStart, headersEnd - partStart);
                var contentStart = headersEnd + headerEnd.Length;
                var content = new byte[next - 2 - contentStart]; // without the CRLF before the boundary
                Array.Copy(body, contentStart, content, 0, content.Length);

                var name = HeaderValue(headers, "name");
                var fileName = HeaderValue(headers, "filename");
                if (fileName != null)
                {
                    crash.FileName = fileName;
                    crash.Content = content;
                }
                else if (name != null)
                {
                    crash.Fields[name] = Encoding.UTF8.GetString(content);
                }
                start = next;
            }
            return crash;
        }

        private static string HeaderValue(string headers, string key)
        {
            var marker = " " + key + "=\"";
            var index = headers.IndexOf(marker, StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }
            index += marker.Length;
            return headers.Substring(index, headers.IndexOf('"', index) - index);
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void Json(HttpListenerResponse response, int status, string json) =>
            Write(response, status, "application/json", Encoding.UTF8.GetBytes(json));

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] content)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.Close();
        }
    }
}
