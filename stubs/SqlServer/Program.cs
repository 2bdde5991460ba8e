// The SQL Server stand-in's entry point: a small TDS server on 127.0.0.1 that answers each
// statement from a data file (see DataFile.cs). It runs no SQL; it is not SQL Server.
using System;
using System.IO;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: SqlServer.exe <data file> [port]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            TdsServer server = new TdsServer(args[0], port);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}, answering from {1}", server.Port, Path.GetFullPath(args[0]));
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
