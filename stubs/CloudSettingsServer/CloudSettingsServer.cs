// Replacement for the cloud settings store that Dim IQ reads its app settings and trial users from, which
// cannot be reached here. It listens on the loopback address only and keeps records in memory, per
// collection: GET read?collection=NAME answers {"database":[...every record of NAME...]}, and
// POST new?collection=NAME stores the posted JSON record. Point Dim IQ at it with the registry value
// CloudSettingsUrl (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudSettingsServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, List<string>> _collections = new Dictionary<string, List<string>>();

        public Server(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string action = context.Request.Url.AbsolutePath.Trim('/');
            string collection = context.Request.QueryString["collection"] ?? "";
            string body;
            int status = 200;
            lock (_collections)
            {
                if (!_collections.TryGetValue(collection, out var records)) _collections[collection] = records = new List<string>();
                if (action == "read")
                {
                    body = "{\"database\":[" + string.Join(",", records) + "]}";
                }
                else if (action == "new" && context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) records.Add(reader.ReadToEnd().Trim());
                    body = "{\"stored\":" + records.Count + "}";
                }
                else
                {
                    status = 404;
                    body = "{}";
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();

        /// <summary>Runs the server on the port given (5080 by default) until the process is stopped.</summary>
        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 5080);
            server.Start();
            Console.WriteLine($"Cloud settings store replacement at {server.BaseUrl}; stop it with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
