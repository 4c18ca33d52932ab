// Stand-in for the IxsaRa REST backend: command-line host (--port N, --settings path, --data dir).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxsaRa.Backend
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 8000;
			string settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");
			string dataPath = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--settings": settingsPath = args[i + 1]; break;
					case "--data": dataPath = args[i + 1]; break;
					default:
						Console.Error.WriteLine("usage: IxsaRaBackend [--port N] [--settings path] [--data dir]");
						return 2;
				}
			}

			using var server = BackendServer.Start(port, settingsPath, dataPath);
			Console.WriteLine(server.BaseUrl);
			// Ctrl+C, or SIGTERM (a background job started by a script ignores SIGINT).
			var stop = new ManualResetEventSlim();
			using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
			using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
			stop.Wait();
			return 0;
		}
	}
}
