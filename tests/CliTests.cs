/*
 * Drives IxdeVio.Cli.Run in-process, one subcommand per test, and checks exit codes, captured
 * console text and written files. The Cli helper gives each Portal fixture an app folder holding
 * launcher.json. It also prepends "--cli" and sends both console streams to one writer for the
 * length of the call. Most tests install through the fixture's Engine first, then alter installed
 * or published files so that update, verify and repair have work to do. The tests expect 0 on
 * success, 1 for a failed verify, and 2 for usage errors and failures.
 */
extern alias portal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using portal::IxdeVio.Stubs;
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
            // Written only when absent, so later Cli calls on the same portal reuse the first
            // config.
            if (!File.Exists(Path.Combine(exeDir, "launcher.json"))) cfg.Save(Path.Combine(exeDir, "launcher.json"));
            var all = new List<string> { "--cli" };
            all.AddRange(args);
            // The previous writers are restored and output is assigned in finally, so both happen
            // even when Run throws.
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
            // A bare temp folder with no launcher.json and no portal, so config must work with
            // nothing to contact.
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
        public void InstallWritesThePartsAndTheReport()
        {
            using (var p = new Portal())
            {
                string output;
                string report = Path.Combine(p.Dir, "reports", "install.json");
                // The reports folder does not exist yet. A fresh install reports mode parts and a
                // verify bad count of 0; the -1 default would show that the field is missing.
                Assert.Equal(0, Cli(p, out output, "install", "--report", report));
                Assert.Contains("== parts done", output);
                var rep = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(report)));
                Assert.Equal("parts", JsonMini.Str(rep, "mode", ""));
                Assert.Equal(0, JsonMini.Int(JsonMini.AsObj(rep["verify"]), "bad", -1));
            }
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedFile()
        {
            using (var p = new Portal())
            {
                p.NewEngine().Install(true);
                // Republishing one file and rehashing makes exactly one manifest entry differ from
                // the install, so the summary shows downloaded 1.
                File.WriteAllText(p.ClientFile("readme.txt"), "v2 readme");
                PortalLayout.Rehash(p.Root);
                string output;
                Assert.Equal(0, Cli(p, out output, "update"));
                Assert.Contains("downloaded 1,", output);
                Assert.Equal("v2 readme", File.ReadAllText(p.Installed("readme.txt")));
            }
        }

        [Fact]
        public void VerifyExits1AndNamesAMissingFile()
        {
            using (var p = new Portal())
            {
                p.NewEngine().Install(true);
                string output;
                Assert.Equal(0, Cli(p, out output, "verify"));
                File.Delete(p.Installed("data/map01.dat"));
                Assert.Equal(1, Cli(p, out output, "verify"));
                Assert.Contains("BAD data/map01.dat", output);
            }
        }

        [Fact]
        public void RepairRestoresACorruptFile()
        {
            using (var p = new Portal())
            {
                p.NewEngine().Install(true);
                string original = File.ReadAllText(p.Installed("readme.txt"));
                // Dropping the first character and appending X keeps the length but changes the
                // content, so repair must catch a change that a size check alone would miss.
                File.WriteAllText(p.Installed("readme.txt"), original.Substring(1) + "X");
                string output;
                Assert.Equal(0, Cli(p, out output, "repair"));
                Assert.Contains("== repair done: downloaded 1,", output);
                Assert.Equal(original, File.ReadAllText(p.Installed("readme.txt")));
            }
        }

        [Fact]
        public void AnnouncePrintsThePortalsTitleAndBody()
        {
            using (var p = new Portal())
            {
                // The expected text comes from the published file, so the test does not depend on
                // its wording.
                var published = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(p.ClientFile("announcement.json"))));
                string output;
                Assert.Equal(0, Cli(p, out output, "announce"));
                string nl = Environment.NewLine;
                Assert.Contains("title: " + JsonMini.Str(published, "title", null) + nl + "body:" + nl + JsonMini.Str(published, "body", null) + nl, output);
            }
        }

        [Fact]
        public void UsageErrorsAndFailuresExit2()
        {
            using (var p = new Portal())
            {
                string output;
                // Exit 2 is expected in three cases: an unknown subcommand (which also prints
                // usage), --base without a value, and a base on a free port with nothing
                // listening. The last case still writes a report with a non-empty error.
                Assert.Equal(2, Cli(p, out output, "bogus"));
                Assert.Contains("usage:", output);
                Assert.Equal(2, Cli(p, out output, "install", "--base"));
                string report = Path.Combine(p.Dir, "err.json");
                Assert.Equal(2, Cli(p, out output, "install", "--base", "http://127.0.0.1:" + Portal.FreePort() + "/", "--report", report));
                Assert.NotEqual("", JsonMini.Str(JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(report))), "error", ""));
            }
        }
    }
}
