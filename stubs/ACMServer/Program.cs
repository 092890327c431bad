// Stand-in for the ACM Server that the MIP plugin and the wizard talk to (the real one is a
// separate server product and is not rebuilt here). A console program serving JSON over HTTP on
// 127.0.0.1 at the port given on its command line, holding the access control system read from
// the JSON data file given on its command line. Operator actions in that system are typed on its
// standard input.
//
//   mono ACMServer.exe <port> <data file>      e.g. mono ACMServer.exe 8733 Data/AccessControl.json
using System;
using System.Threading;

namespace Calbevia.ACMServer.Stub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: ACMServer.exe <port> <data file>");
                return 2;
            }

            using (var server = new StandInServer(port, args[1]))
            {
                server.Start();
                Console.WriteLine($"ACM Server stand-in listening on http://127.0.0.1:{port}/ with {args[1]}. Type an action, or quit.");

                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        Console.WriteLine(server.Perform(line));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: " + ex.Message);
                    }
                }

                // Without a console (input at its end), serve until the process is stopped.
                if (line == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            return 0;
        }
    }
}
