// Stand-in for the host: the service of the plug-in's maker. It makes the plug-in, starts it, asks
// Check() every few seconds for the path of a downloaded update, and stops it on Enter.
using System;
using System.Threading;
using egaisdll;

namespace Stubs
{
    static class Host
    {
        public static void Run()
        {
            Egaisdll dll = new Egaisdll();
            Console.WriteLine("Start: {0}", dll.Start());
            using (new Timer(_ =>
            {
                string update = dll.Check();
                if (update != null)
                    Console.WriteLine("Update: {0}", update);
            }, null, 5000, 5000))
                Console.ReadLine();
            dll.Stop();
        }
    }
}
