using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IxdeVio.Tests
{
    /// <summary>Launcher.exe run as its own process under Mono, from a copy of the built program.</summary>
    public class ProcessTests
    {
        static readonly string BuiltDir = Path.GetDirectoryName(typeof(IxdeVio.Cli).Assembly.Location);

        /// <summary>Copies the built launcher (and its native stand-ins) into dir/app.</summary>
        public static string CopyApp(string dir)
        {
            string app = Path.Combine(dir, "app");
            Directory.CreateDirectory(app);
            foreach (string f in new[] { "Launcher.exe", "Launcher.exe.config", "libuser32.dll.so", "libiphlpapi.dll.so" })
                File.Copy(Path.Combine(BuiltDir, f), Path.Combine(app, f), true);
            return Path.Combine(app, "Launcher.exe");
        }

        public static int Run(string exe, string args, out string output)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            var sb = new StringBuilder();
            using (Process p = new Process { StartInfo = psi })
            {
                // Read as lines: a worker the launcher hands off to inherits these pipes and may
                // outlive it, so the streams need not end when the launcher does.
                DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.OutputDataReceived += add;
                p.ErrorDataReceived += add;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                Assert.True(p.WaitForExit(240000), "Launcher.exe did not end");
                Thread.Sleep(300);
                lock (sb) output = sb.ToString();
                return p.ExitCode;
            }
        }

        [Fact]
        public void SelfUpdateHandsToTheWorkerWhichSwapsAndRestarts()
        {
            string dir = Temp.NewDir();
            try
            {
                string exe = CopyApp(dir);
                string next = Path.Combine(dir, "next.exe");
                File.Copy(exe, next);
                File.AppendAllText(next, "NEXT-BUILD");
                using (var p = new Portal(next))
                {
                    p.NewCfg().Save(Path.Combine(Path.GetDirectoryName(exe), "launcher.json"));
                    string output;
                    int code = Run(exe, "--cli selfupdate", out output);
                    try
                    {
                        Assert.Equal(0, code);
                        Assert.Contains("applied", output);
                        // The restarted launcher finds itself up to date and marks the stamp "ok"; a
                        // running process is no proof, as its command line may be caught mid-start.
                        string stamp = Path.Combine(Path.GetDirectoryName(exe), SelfUpdate.StampName);
                        DateTime until = DateTime.UtcNow.AddSeconds(90);
                        while (DateTime.UtcNow < until && SelfUpdateStamp.Load(stamp).Phase != "ok") Thread.Sleep(200);
                        Assert.Equal("ok", SelfUpdateStamp.Load(stamp).Phase);
                        Assert.Equal(File.ReadAllBytes(next), File.ReadAllBytes(exe));
                    }
                    finally
                    {
                        Running.KillAll(exe);
                    }

                    // The new build matches the manifest: nothing to do.
                    Assert.Equal(0, Run(exe, "--cli selfupdate", out output));
                    Assert.Contains("uptodate", output);
                }
            }
            finally { Temp.Delete(dir); }
        }

        [Fact]
        public void SelfTestPassesAllButLiveWindowMessaging()
        {
            string dir = Temp.NewDir();
            try
            {
                string output;
                int code = Run(CopyApp(dir), "--cli selftest", out output);
                string[] fails = output.Split('\n').Where(l => l.StartsWith("FAIL ")).ToArray();
                Assert.True(fails.Length == 1 && fails[0].StartsWith("FAIL w1000_live_wm_copydata_ipc"), output);
                Assert.Equal(1, code);
                Assert.Contains("SELFTEST ", output);
            }
            finally { Temp.Delete(dir); }
        }
    }
}
