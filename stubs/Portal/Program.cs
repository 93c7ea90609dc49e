// Stand-in for the game portal, used to run and test the launcher: command line.
//   Portal.exe --root DIR [--port 8787]
//   Portal.exe --gate-only [--gate-port 1978]
//   Portal.exe --layout DIR [--port 8787] [--game-exe PATH] [--launcher PATH]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace IxdeVio.Stubs
{
    internal static class Program
    {
        const string Usage =
            "usage: Portal.exe --root DIR [--port 8787]\n" +
            "       Portal.exe --gate-only [--gate-port 1978]\n" +
            "       Portal.exe --layout DIR [--port 8787] [--game-exe PATH] [--launcher PATH]";

        public static int Main(string[] args)
        {
            Dictionary<string, string> opt = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                bool flag = a == "--gate-only";
                if (!a.StartsWith("--", StringComparison.Ordinal) || (!flag && i + 1 >= args.Length))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                opt[a] = flag ? "1" : args[++i];
            }
            int port, gatePort;
            if (!Int(opt, "--port", 8787, out port) || !Int(opt, "--gate-port", 1978, out gatePort))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            if (opt.ContainsKey("--layout"))
            {
                string dir = Path.GetFullPath(opt["--layout"]);
                string game, launcher;
                opt.TryGetValue("--game-exe", out game);
                opt.TryGetValue("--launcher", out launcher);
                PortalLayout.Build(dir, port, game, launcher);
                Console.WriteLine("layout " + dir + " for http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
                return 0;
            }
            if (opt.ContainsKey("--gate-only"))
            {
                GateListener gate = new GateListener(gatePort);
                gate.Start();
                Console.WriteLine("gate 127.0.0.1:" + gate.Port.ToString(CultureInfo.InvariantCulture));
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            if (opt.ContainsKey("--root"))
            {
                string dir = Path.GetFullPath(opt["--root"]);
                PortalServer server = new PortalServer(dir, port);
                server.Start();
                Console.WriteLine("portal " + server.BaseUrl + " root=" + dir);
                // Runs until the process is killed (SIGTERM / SIGINT); stdin is not read.
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }

        static bool Int(Dictionary<string, string> opt, string key, int def, out int value)
        {
            value = def;
            string s;
            return !opt.TryGetValue(key, out s) || int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}
