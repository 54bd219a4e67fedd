// Stand-in for the maker's server: it serves the files of a folder (update.ver, the updates, the
// order lists and the orders), as /egssrvc/update/update.ver serves <folder>/egssrvc/update/update.ver.
using System;
using System.IO;
using System.Net;

namespace Stubs
{
    public class FileServer : HttpStub
    {
        string root;

        public FileServer(int port, string folder) : base(port)
        {
            root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/')));
            if (ctx.Request.HttpMethod != "GET" || !file.StartsWith(root) || !File.Exists(file))
                Answer(ctx, 404, "Not found", "text/plain");
            else
                Answer(ctx, 200, File.ReadAllBytes(file), "application/octet-stream");
        }
    }
}
