/*
 * Stand-in for the iCloud, web.de and Google servers: starts StubServer on a data folder and a
 * port on 127.0.0.1, until Enter is pressed or the process is ended.
 */
using System;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Servers DATA_DIR PORT");
                return 2;
            }
            StubServer server = new StubServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine("Serving " + args[0] + " on " + server.Url);
            // Without a console (started in the background) it serves until killed.
            if (Console.In.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            server.Stop();
            return 0;
        }
    }
}
