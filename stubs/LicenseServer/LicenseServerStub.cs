// Stand-in licence server that always refuses; for tests and local runs only.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    /// <summary>
    /// Answers both licence clients on 127.0.0.1 until disposed, refusing every key.
    /// </summary>
    public sealed class LicenseServerStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        public string Url { get; }
        public int RequestCount => Volatile.Read(ref _requests);

        public LicenseServerStub(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }

                Interlocked.Increment(ref _requests);
                ctx.Request.InputStream.CopyTo(Stream.Null);
                string body = ctx.Request.HttpMethod != "POST" ? null : ctx.Request.Url.AbsolutePath switch
                {
                    "/v1/licenses/validate" => "{\"valid\":false,\"error\":\"license_key not found.\",\"license_key\":null}",
                    "/v1/licenses/activate" => "{\"activated\":false,\"error\":\"license_key not found.\"}",
                    "/api/license/check" or "/api/license/activate" => "{\"valid\":false,\"days_left\":0}",
                    _ => null
                };

                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "{}");
                ctx.Response.StatusCode = body == null ? 404 : 200;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
