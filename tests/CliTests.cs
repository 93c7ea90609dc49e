extern alias portal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IxdeVio.Tests
{
    /// <summary>The command line, as `Launcher.exe --cli ...` runs it.</summary>
    public class CliTests
    {
        /// <summary>Runs Cli.Run in this process with launcher.json pointing at the portal; returns the exit code and output.</summary>
        static int Cli(Portal p, out string output, params string[] args)
        {
            string exeDir = Path.Combine(p.Dir, "app");
            Directory.CreateDirectory(exeDir);
            Cfg cfg = p.NewCfg();
            if (!File.Exists(Path.Combine(exeDir, "launcher.json"))) cfg.Save(Path.Combine(exeDir, "launcher.json"));
            var all = new List<string> { "--cli" };
            all.AddRange(args);
            TextWriter prevOut = Console.Out, prevErr = Console.Error;
            var sw = new StringWriter();
            Console.SetOut(sw);
            Console.SetError(sw);
            try { return IxdeVio.Cli.Run(all.ToArray(), exeDir); }
            finally { Console.SetOut(prevOut); Console.SetError(prevErr); output = sw.ToString(); }
        }

        [Fact]
        public void ConfigPrintsTheResolvedSettingsWithoutAServer()
        {
            string dir = Temp.NewDir();
            try
            {
                var sw = new StringWriter();
                TextWriter prev = Console.Out;
                Console.SetOut(sw);
                int code;
                try { code = IxdeVio.Cli.Run(new[] { "--cli", "config", "--install", "/games/x" }, dir); }
                finally { Console.SetOut(prev); }
                Assert.Equal(0, code);
                var o = JsonMini.AsObj(JsonMini.Parse(sw.ToString().Trim()));
                Assert.Equal("/games/x", JsonMini.Str(o, "installDir", ""));
                Assert.Equal(1978, JsonMini.Int(o, "gatePort", 0));
                // First run writes the defaults, never the one-run override.
                Assert.DoesNotContain("/games/x", File.ReadAllText(Path.Combine(dir, "launcher.json")));
            }
            finally { Temp.Delete(dir); }
        }

        [Fact]
        public void InstallVerifyUpdateRepairAndAnnounce()
        {
            using (var p = new Portal())
            {
                string output;
                string report = Path.Combine(p.Dir, "reports", "install.json");
                Assert.Equal(0, Cli(p, out output, "install", "--report", report));
                Assert.Contains("== parts done", output);
                var rep = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(report)));
                Assert.Equal("parts", JsonMini.Str(rep, "mode", ""));
                Assert.Equal(0, JsonMini.Int(JsonMini.AsObj(rep["verify"]), "bad", -1));

                Assert.Equal(0, Cli(p, out output, "verify"));
                File.Delete(p.Installed("data/map01.dat"));
                Assert.Equal(1, Cli(p, out output, "verify"));
                Assert.Contains("BAD data/map01.dat", output);

                File.WriteAllText(p.ClientFile("readme.txt"), "v2 readme");
                portal::IxdeVio.Stubs.PortalLayout.Rehash(p.Root);
                Assert.Equal(0, Cli(p, out output, "update"));
                Assert.Contains("downloaded 2", output);
                Assert.Equal("v2 readme", File.ReadAllText(p.Installed("readme.txt")));

                File.WriteAllText(p.Installed("readme.txt"), "v2 readmX");
                Assert.Equal(0, Cli(p, out output, "repair"));
                Assert.Equal("v2 readme", File.ReadAllText(p.Installed("readme.txt")));

                Assert.Equal(0, Cli(p, out output, "announce"));
                Assert.Contains("title: ", output);
                Assert.Contains("id=", output);
            }
        }

        [Fact]
        public void UsageErrorsAndFailuresExit2()
        {
            using (var p = new Portal())
            {
                string output;
                Assert.Equal(2, Cli(p, out output, "bogus"));
                Assert.Contains("usage:", output);
                Assert.Equal(2, Cli(p, out output, "install", "--base"));
                Assert.Equal(2, Cli(p, out output, "install", "--what"));
                string report = Path.Combine(p.Dir, "err.json");
                Assert.Equal(2, Cli(p, out output, "install", "--base", "http://127.0.0.1:" + Portal.FreePort() + "/", "--report", report));
                Assert.NotEqual("", JsonMini.Str(JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(report))), "error", ""));
            }
        }
    }
}
