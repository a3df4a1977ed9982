// Stand-in for the Dodo Payments licence API, for runs and tests on this machine: it refuses every
// key. POST /licenses/activate answers 404 with a short JSON error, POST /licenses/validate answers
// 200 {"valid": false}, anything else 404. Listens on 127.0.0.1 at the port given.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OneDrivePathChecker.Stubs
{
    internal sealed class LicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LicenseServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }   // arrêté
                bool validate = c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/licenses/validate";
                byte[] body = Encoding.UTF8.GetBytes(validate ? "{\"valid\": false}" : "{\"message\": \"not found\"}");
                c.Response.StatusCode = validate ? 200 : 404;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        private static void Main(string[] args)
        {
            using var server = new LicenseServer(int.Parse(args[0]));
            Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + args[0] + " (refuses every key)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
