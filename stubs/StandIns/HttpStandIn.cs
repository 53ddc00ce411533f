// Stand-in helper: a small HTTP server on 127.0.0.1 that hands each request to a stand-in,
// one request at a time.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// A background thread serves requests one at a time and sends Handle's text and status; an
    /// exception from Handle becomes status 500 carrying its message.
    /// </summary>
    public abstract class HttpStandIn
    {
        private readonly HttpListener listener = new HttpListener();

        protected HttpStandIn(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        protected abstract string ContentType { get; }

        /// <summary>Answers one request; status starts at 200.</summary>
        protected abstract string Handle(HttpListenerRequest request, string body, ref int status);

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                int status = 200;
                string answer;
                try { answer = Handle(context.Request, body, ref status); }
                catch (Exception ex) { status = 500; answer = ex.Message; }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
