// Room-server stand-in as a program: `dotnet run --project stubs/RoomServer [port]` (default 7780).
using System;
using System.Threading;

namespace IxsaRa.RoomServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7780;
            using (var host = RoomServerHost.Start(port))
            {
                host.Verbose = true;
                Console.WriteLine("Room server on " + host.RoomUrl("<room>") + " (default " + host.Url + "); Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                WaitHandle.WaitAny(new[] { stop.WaitHandle, host.Stopping.WaitHandle });
            }
        }
    }
}
