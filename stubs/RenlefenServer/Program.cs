// Stand-in for the market-data server (protocols V1 and V2) on 127.0.0.1.
// Usage: RenlefenServer.exe --port N [--cport M] [--data DIR]
//   --port   plain port (V1 uncompressed, V2 with uncompressed tables)
//   --cport  compressed port (V1 ",c" zlib stream, V2 with compressed tables)
//   --data   data folder (default: "renlefen-data" beside the program); its format is described in
//            DataStore.cs
using System;
using System.IO;
using System.Threading;

namespace RenlefenServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = -1;
            var cport = -1;
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renlefen-data");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--cport": cport = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Usage: RenlefenServer.exe --port N [--cport M] [--data DIR]");
                        return 1;
                }
            }
            if (port == -1 && cport == -1)
            {
                Console.Error.WriteLine("Usage: RenlefenServer.exe --port N [--cport M] [--data DIR]");
                return 1;
            }
            var server = new Server(data);
            if (port != -1)
                Console.WriteLine("RenlefenServer: plain on 127.0.0.1:{0}", server.Start(port, false));
            if (cport != -1)
                Console.WriteLine("RenlefenServer: compressed on 127.0.0.1:{0}", server.Start(cport, true));
            Console.WriteLine("RenlefenServer: data from {0}", Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
