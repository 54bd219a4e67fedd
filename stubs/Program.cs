// The stand-ins of stubs/ in one program, each started by its name:
//   host                       the shop's service that loads the plug-in
//   utm [port] [FSRAR ID]      the UTM (default 8080 and a sample ID)
//   maker <port> <folder>      the maker's server for updates and orders
//   mail [port] [folder]       the mail server (default 25 and ./mail)
// The servers run until the process is ended.
using System;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "host";
            int port = args.Length > 1 ? int.Parse(args[1]) : (mode == "mail" ? 25 : 8080);
            IDisposable server;
            if (mode == "utm")
                server = new UtmServer(port, args.Length > 2 ? args[2] : "030000123456");
            else if (mode == "maker")
                server = new FileServer(port, args[2]);
            else if (mode == "mail")
                server = new MailServer(port, args.Length > 2 ? args[2] : "mail");
            else
            {
                Host.Run();
                return;
            }
            Console.WriteLine("{0} stand-in on 127.0.0.1:{1}", mode, port);
            using (server)
                Thread.Sleep(Timeout.Infinite);
        }
    }
}
