// The HTTP part shared by the stand-ins of the UTM and of the maker's server: a listener on
// 127.0.0.1 (also named localhost) that answers one request after another.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public abstract class HttpStub : IDisposable
    {
        HttpListener listener = new HttpListener();

        protected HttpStub(int port)
        {
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Answer(ctx, 500, ex.Message); }
            }
        }

        protected abstract void Handle(HttpListenerContext ctx);

        protected static void Answer(HttpListenerContext ctx, int status, string body, string type = "text/xml; charset=utf-8")
        {
            Answer(ctx, status, Encoding.UTF8.GetBytes(body ?? ""), type);
        }

        protected static void Answer(HttpListenerContext ctx, int status, byte[] body, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
