extern alias portal;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using portal::IxdeVio.Stubs;
using Xunit;

// L10n.Current and the launcher's statics are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeVio.Tests
{
    /// <summary>A scratch folder with a laid-out portal stand-in serving it on 127.0.0.1.</summary>
    public sealed class Portal : IDisposable
    {
        public readonly string Dir;
        public readonly string Root;
        public readonly PortalServer Server;

        // Mono runs a synchronous HttpWebRequest over async steps that need pool threads. The
        // launcher's background fetches and the portal's handlers share one pool, which starts at
        // the CPU count and grows slowly, so a request could wait out its 10 s timeout.
        static Portal() { System.Threading.ThreadPool.SetMinThreads(32, 32); }

        public Portal(string launcherExe = null, string gameExe = null)
        {
            Dir = Temp.NewDir();
            Root = Path.Combine(Dir, "portal");
            int port = FreePort();
            PortalLayout.Build(Root, port, gameExe, launcherExe);
            Server = new PortalServer(Root, port);
            Server.Start();
        }

        public string ClientUrl { get { return Server.BaseUrl + "/client/"; } }
        public string ClientFile(string rel) { return Path.Combine(Root, "client", rel); }
        public string Install { get { return Path.Combine(Dir, "client"); } }
        public string Installed(string rel) { return Path.Combine(Install, rel); }

        public Cfg NewCfg(string lang = "tc")
        {
            return new Cfg
            {
                BaseUrl = ClientUrl, InstallDir = Install, Language = lang,
                ApiBaseUrl = Server.BaseUrl, WheelUrl = Server.BaseUrl + "/wheel.html",
                SignInUrl = Server.BaseUrl + "/sign.html", TopupGiftUrl = Server.BaseUrl + "/topup-gift.html",
            };
        }

        public Engine NewEngine(string lang = "tc")
        {
            return new Engine(NewCfg(lang), new Log(Path.Combine(Dir, "test.log")));
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Dispose();
            Temp.Delete(Dir);
        }
    }

    public static class Temp
    {
        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "ixdevio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Pumps the window messages of this thread until the condition holds.</summary>
        public static void Pump(Func<bool> until, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!until())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        public static void Delete(string dir)
        {
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        /// <summary>The first control under root, at any depth, of type T that matches.</summary>
        public static T Find<T>(System.Windows.Forms.Control root, Func<T, bool> match) where T : System.Windows.Forms.Control
        {
            foreach (System.Windows.Forms.Control c in root.Controls)
            {
                T t = c as T;
                if (t != null && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }
    }

    /// <summary>Processes the tests start, found and ended through /proc.</summary>
    public static class Running
    {
        /// <summary>Pids of the processes whose command line holds all the given words.</summary>
        public static int[] Processes(params string[] words)
        {
            var found = new System.Collections.Generic.List<int>();
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                string cmd;
                try { cmd = File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' '); } catch (Exception) { continue; }
                if (words.All(w => cmd.Contains(w))) found.Add(pid);
            }
            return found.ToArray();
        }

        public static void Kill(int pid)
        {
            try { using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } } catch (Exception) { }
        }

        public static void KillAll(params string[] words)
        {
            foreach (int pid in Processes(words)) Kill(pid);
        }
    }
}
