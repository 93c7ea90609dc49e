/*
 * Runs the launcher's command-line mode. It parses options after the command word, loads
 * launcher.json (writing it if missing) and applies the overrides, then builds a Log and an Engine
 * and hands the command to Engine, SelfUpdate, SelfTest or a config dump. Results go to stdout;
 * with --report they are also written as a JSON file, built by the private dictionary helpers and
 * serialized through JsonMini. Exit code 2 marks bad arguments, a missing baseUrl or any thrown
 * exception, while 1 marks a finished operation that reported problems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxdeVio
{
    public static class Cli
    {
        public static int Run(string[] args, string exeDir)
        {
            // args[1] is the command word and options are scanned from index 2, so args[0] is
            // never examined here. An empty command falls through to the baseUrl check and then to
            // the usage message.
            string cmd = args.Length > 1 ? args[1] : "";
            string baseOverride = null, installOverride = null, logPath = null, reportPath = null;
            bool resume = true; int retries = 3;
            for (int i = 2; i < args.Length; i++)
            {
                string a = args[i];
                // Each value-taking option consumes the next argument via ++i. If the option is
                // the last argument the length guard fails and it is reported as unknown, so
                // "--cli install --base" exits with 2.
                if (a == "--base" && i + 1 < args.Length) baseOverride = args[++i];
                else if (a == "--install" && i + 1 < args.Length) installOverride = args[++i];
                else if (a == "--log" && i + 1 < args.Length) logPath = args[++i];
                else if (a == "--report" && i + 1 < args.Length) reportPath = args[++i];
                else if (a == "--no-resume") resume = false;
                // A value that is not a number falls through to the unknown-arg branch.
                else if (a == "--retries" && i + 1 < args.Length && int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out retries)) { }
                else { Console.Error.WriteLine("unknown arg: " + a); return 2; }
            }
            string cfgPath = Path.Combine(exeDir, "launcher.json");
            Cfg cfg = Cfg.Load(cfgPath, Path.Combine(exeDir, "client"));
            L10n.Current = cfg.Language;
            // The file is written only when it did not exist, and before the --base/--install
            // overrides below, so those overrides are not part of this save. A failed save is
            // ignored.
            if (!File.Exists(cfgPath)) { try { cfg.Save(cfgPath); } catch (Exception) { } }
            if (baseOverride != null) cfg.BaseUrl = baseOverride;
            if (installOverride != null) cfg.InstallDir = installOverride;
            string log = logPath ?? Path.Combine(exeDir, "launcher.log");
            Log l = new Log(log);
            Engine eng = new Engine(cfg, l);
            eng.Resume = resume; eng.Retries = retries;

            // config is handled before the baseUrl check, so it works even when baseUrl is empty.
            // It prints the effective settings, overrides included, and uses the same build tag
            // that is passed to SelfUpdate.Run.
            if (cmd == "config")
            {
                Dictionary<string, object> cfgInfo = new Dictionary<string, object>();
                cfgInfo["baseUrl"] = cfg.BaseUrl;
                cfgInfo["installDir"] = cfg.InstallDir;
                cfgInfo["gateHost"] = cfg.GateHost;
                cfgInfo["gatePort"] = cfg.GatePort;
                cfgInfo["gameExeDir"] = cfg.ResolveGameDir();
                cfgInfo["exeDir"] = exeDir;
                cfgInfo["logPath"] = log;
                cfgInfo["language"] = cfg.Language;
                cfgInfo["isEn"] = L10n.IsEn;
                cfgInfo["build"] = "w906b";
                Console.WriteLine(JsonMini.Write(cfgInfo));
                return 0;
            }
            if (cfg.BaseUrl.Length == 0) { Console.Error.WriteLine("ERROR: no baseUrl (launcher.json or --base)"); return 2; }
            SyncResult r = null;
            VerifyResult vr = null;
            int code = 0;
            try
            {
                // install and update both call Install and differ only in the flag. Their
                // SyncResult is summarised after the try block.
                if (cmd == "install") r = eng.Install(true);
                else if (cmd == "update") r = eng.Install(false);
                else if (cmd == "repair") r = eng.Repair();
                else if (cmd == "verify")
                {
                    Manifest m = eng.LoadManifest();
                    vr = eng.Verify(m);
                    Console.WriteLine("verify " + cfg.InstallDir + " v" + m.Version + ": " + vr.Ok + " ok, " + vr.Bad + " bad");
                    foreach (string b in vr.Problems) Console.WriteLine("  BAD " + b);
                    code = vr.Bad == 0 ? 0 : 1;
                }
                else if (cmd == "selfupdate")
                {
                    string exePath = SelfUpdate.CurrentExePath();
                    if (exePath == null || exePath.Length == 0) exePath = Path.Combine(exeDir, "Launcher.exe");
                    // The run counts as a follow-up launch when either marker flag appears
                    // anywhere in args.
                    bool applied = SelfUpdate.ArgPresent(args, "--selfupdate-applied")
                                   || SelfUpdate.ArgPresent(args, "--selfupdate-failed");
                    ApplyResult sr = SelfUpdate.Run(eng, exePath, "w906b", applied, l, null, null, null, true, true);
                    Console.WriteLine(sr.Status + " " + sr.Message);
                    // Environment.Exit ends the process at once, so no report is written and the
                    // summary below never runs.
                    if (sr.ShouldExit)
                    {
                        l.Say("自我更新: 已交出 worker，結束本程序");
                        Environment.Exit(0);
                    }
                    // Only "uptodate" and "skipped" count as success; any other status gives 1.
                    code = sr.Status == "uptodate" || sr.Status == "skipped" ? 0 : 1;
                }
                else if (cmd == "selftest")
                {
                    code = SelfTest.Run();
                }
                else if (cmd == "announce")
                {
                    Announcement an0 = eng.LoadAnnouncement();
                    Console.WriteLine("id=" + an0.Id + " version=" + an0.Version + " ts=" + an0.TsIso);
                    Console.WriteLine("title: " + an0.Title);
                    Console.WriteLine("body:");
                    Console.WriteLine(an0.Body);
                    code = 0;
                }
                else
                {
                    Console.Error.WriteLine("usage: Launcher.exe --cli install|update|repair|verify|announce|selfupdate|config [--base URL] [--install DIR] [--log FILE] [--report FILE] [--no-resume] [--retries N]");
                    code = 2;
                }
            }
            catch (Exception e)
            {
                // Any exception from a command ends the run with 2. With --report an error report
                // takes the place of the normal one, and the summary below is skipped.
                Console.Error.WriteLine("ERROR: " + e.Message);
                l.Say("ERROR: " + e.Message);
                if (reportPath != null) WriteReport(reportPath, ErrorReport(cfg, e));
                return 2;
            }
            if (r != null)
            {
                Console.WriteLine("== " + r.Mode + " done: downloaded " + r.Downloaded + ", extracted " + r.Extracted + ", uptodate " + r.UpToDate + ", deleted " + r.Deleted.Count + ", errors " + r.Errors.Count + ", wire " + r.Wire + " bytes (" + r.Resumed + " resumed)");
                if (r.Verify != null)
                {
                    Console.WriteLine("== verify: " + r.Verify.Ok + " ok, " + r.Verify.Bad + " bad");
                    foreach (string b in r.Verify.Problems) Console.WriteLine("  BAD " + b);
                }
                // A sync succeeds only when it carries a Verify result with zero bad files and no
                // errors. For example, 0 errors but no Verify result still gives 1.
                code = (r.Verify != null && r.Verify.Bad == 0 && r.Errors.Count == 0) ? 0 : 1;
            }
            // On success only sync commands and verify produce a report; announce, selfupdate,
            // selftest and usage write none even with --report.
            if (reportPath != null)
            {
                if (r != null) WriteReport(reportPath, Report(cfg, r));
                else if (vr != null) WriteReport(reportPath, VerifyReport(cfg, vr));
            }
            return code;
        }

        private static Dictionary<string, object> ErrorReport(Cfg cfg, Exception e)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["baseUrl"] = cfg.BaseUrl; d["target"] = cfg.InstallDir; d["error"] = e.Message;
            return d;
        }
        private static Dictionary<string, object> VerifyDict(VerifyResult v)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ok"] = v.Ok; d["bad"] = v.Bad;
            // Problem strings are copied into a List<object>, the same shape Report uses for
            // deleted and errors.
            List<object> p = new List<object>(); foreach (string x in v.Problems) p.Add(x); d["problems"] = p;
            return d;
        }
        private static Dictionary<string, object> VerifyReport(Cfg cfg, VerifyResult v)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["baseUrl"] = cfg.BaseUrl; d["target"] = cfg.InstallDir; d["verify"] = VerifyDict(v);
            return d;
        }
        /// <summary>
        /// Target and baseUrl come from the SyncResult itself. verify is added only when the sync
        /// produced one.
        /// </summary>
        private static Dictionary<string, object> Report(Cfg cfg, SyncResult r)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["mode"] = r.Mode; d["target"] = r.Target; d["baseUrl"] = r.BaseUrl; d["version"] = r.Version;
            d["fileCount"] = r.FileCount; d["downloaded"] = r.Downloaded; d["extracted"] = r.Extracted; d["uptodate"] = r.UpToDate;
            d["wire"] = r.Wire; d["resumedBytes"] = r.Resumed;
            List<object> dl = new List<object>(); foreach (string x in r.Deleted) dl.Add(x); d["deleted"] = dl;
            List<object> er = new List<object>(); foreach (string x in r.Errors) er.Add(x); d["errors"] = er;
            d["seconds"] = r.Seconds;
            if (r.Verify != null) d["verify"] = VerifyDict(r.Verify);
            return d;
        }
        private static void WriteReport(string path, Dictionary<string, object> d)
        {
            // GetFullPath resolves a relative path first, so a bare file name still yields a
            // parent directory to create. The JSON is written as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonMini.Write(d), new UTF8Encoding(false));
            Console.WriteLine("report -> " + path);
        }
    }
}
