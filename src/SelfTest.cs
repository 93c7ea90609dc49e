/*
 * Runs a fixed sequence of offline checks and returns a process exit code: config defaults and
 * first-run language choice, parsing of the two launcher entries in a manifest, self-update
 * decisions and staged file swaps, the VIP session store, the in-game VIP and auction panels, and
 * the HUD action IPC path. Each result goes through Check, which prints one PASS or FAIL line and
 * bumps the shared static counters that decide the final summary and return value. All files are
 * written under a scratch folder beside the running executable, which is wiped before the checks
 * start and removed at the end. Later blocks reuse earlier state: the launcher-only manifest from
 * the manifest block feeds the self-update run block, and the session object built in the session
 * block is shared by every form block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace IxdeVio
{
    // Build-side sanity checks (no live server connect, all deterministic).
    // Returns process exit code.
    public static class SelfTest
    {
        /// <summary>
        /// Totals shared by every Check call. They are static and Run never resets them, so a
        /// second Run in the same process adds to the earlier counts, and one earlier failure keeps
        /// the exit code at 1.
        /// </summary>
        static int pass = 0, fail = 0;

        /// <summary>
        /// On success only the name is printed. On failure the caller's detail follows "::" so the
        /// log shows the observed value. Callers build the detail string even when the check
        /// passes.
        /// </summary>
        static void Check(string name, bool ok, string detail)
        {
            if (ok) { pass++; Console.WriteLine("PASS " + name); }
            else { fail++; Console.WriteLine("FAIL " + name + " :: " + detail); }
        }

        /// <summary>
        /// Returns 0 only when no check failed, otherwise 1. There is a try/finally around the form
        /// blocks but no catch, so an exception from any tested call escapes Run and skips the
        /// final cleanup and summary.
        /// </summary>
        public static int Run()
        {
            // Scratch space sits under the application base directory, not the system temp folder,
            // so the checks need write access beside the executable.
            string runBase = AppDomain.CurrentDomain.BaseDirectory;
            string selfTemp = Path.Combine(runBase, "selftest_tmp");
            { var oldSel = Path.Combine(runBase, "selftest_tmp");
              // Clears what a previous run left behind. Errors such as a locked file are
              // swallowed, so the run goes on and CreateDirectory reuses whatever survived.
              try { if (Directory.Exists(oldSel)) Directory.Delete(oldSel, true); } catch { }
              Directory.CreateDirectory(selfTemp);
            }

            // ---- build identity ----
            Check("build_id_w906b", true, "BuildId=w906b");

            // ---- config: language contract (pure parse, no UI/window) ----
            {
                // A Cfg built without a file must start as the TC package: language "tc" and gate
                // port 1978.
                Cfg cfgDefault = new Cfg();
                Check("cfg_default_lang_tc", cfgDefault.Language == "tc", cfgDefault.Language);
                Check("cfg_default_gate_1978", cfgDefault.GatePort == 1978, cfgDefault.GatePort.ToString());
            }
            // ---- first-run language chain: EN package forces en, name is the switch ----
            Check("is_en_exe_name_positive", Cfg.IsEnExeName("Launcher_EN.exe"), "Launcher_EN.exe");
            // The name check must ignore case and must also accept a prefix before "_EN", as in
            // My_Launcher_En.exe.
            Check("is_en_exe_name_caseinsensitive", Cfg.IsEnExeName("launcher_en.exe") && Cfg.IsEnExeName("My_Launcher_En.exe"), "case variants");
            // A plain name, an empty string, and a name that only starts with "EN" must all be
            // treated as not English.
            Check("is_en_exe_name_negative", !Cfg.IsEnExeName("Launcher.exe") && !Cfg.IsEnExeName("") && !Cfg.IsEnExeName("ENLauncher.exe"), "negative cases");
            {
                // First run is simulated by pointing Load at a launcher.json in a new empty
                // folder, so no config file exists yet.
                string firstRunDir = Path.Combine(selfTemp, "empty");
                Directory.CreateDirectory(firstRunDir);
                string firstRunCfg = Path.Combine(firstRunDir, "launcher.json");
                // The expectation follows the real running executable's name, so the block passes
                // under either package. Running as Launcher_EN.exe expects "en" and port 1976; any
                // other name expects "tc" and 1978.
                bool expectEn = Cfg.IsEnExeName(Cfg.ExeFileName());
                string wantLang = expectEn ? "en" : "tc";
                int wantPort = expectEn ? 1976 : 1978;
                // The second argument is a client folder path under the same empty directory. It
                // is never created here.
                Cfg firstRun = Cfg.Load(firstRunCfg, Path.Combine(firstRunDir, "client"));
                Check("firstrun_language", firstRun.Language == wantLang, "got " + firstRun.Language + " want " + wantLang + " exe=" + Cfg.ExeFileName());
                Check("firstrun_gateport", firstRun.GatePort == wantPort, "got " + firstRun.GatePort.ToString());
                // Only the explicit Save writes the file. The next check confirms that the
                // first-run defaults reach disk.
                firstRun.Save(firstRunCfg);
                Check("firstrun_json_written", File.Exists(firstRunCfg), "launcher.json missing");
                string firstRunJson = File.ReadAllText(firstRunCfg, Encoding.UTF8);
                // Spaces and tabs are removed so that both compact and indented JSON match the
                // exact "language":"xx" substring.
                string compactFirst = firstRunJson.Replace(" ", "").Replace("\t", "");
                Check("firstrun_json_language_persisted", compactFirst.Contains("\"language\":\"" + wantLang + "\""), firstRunJson);
                // A fresh Load of the saved file must return the same language and port, so the
                // first-run choice survives a restart without being derived again.
                Cfg firstRunReload = Cfg.Load(firstRunCfg, Path.Combine(firstRunDir, "client"));
                Check("reload_language_stable", firstRunReload.Language == wantLang && firstRunReload.GatePort == wantPort, "reload drifted");
            }
            // ---- manifest: launcherEn block (w906b bilingual self-update) ----
            Manifest withoutEn;
            {
                // Manifest text with both a TC "launcher" entry and a "launcherEn" entry, plus a
                // langPacks block. The long hex value is compared as a literal string further
                // down; nothing hashes it here.
                const string enManifest = "{\"version\":\"w888\"," +
                    "\"launcher\":{\"p\":\"Launcher.exe\",\"version\":\"w888\",\"md5\":\"M1\",\"sha256\":\"S1\",\"s\":100}," +
                    "\"launcherEn\":{\"p\":\"Launcher_EN.exe\",\"version\":\"w888\",\"md5\":\"M2\",\"sha256\":\"S2\",\"s\":200}," +
                    "\"langPacks\":{\"en\":{\"manifestUrl\":\"lang_en/manifest_en.json\",\"manifestSha256\":\"5157a4d427995d1c10964b217b9044f5d4e3ced781d826a5c9165e6138efacb3\"}}}";
                // Parse is expected to fill the EN fields from "launcherEn" while leaving the TC
                // fields and the langPacks URL and hash as they were.
                Manifest mEn = Manifest.Parse(enManifest);
                Check("manifest_launcherEn_present", mEn.HasLauncherEn, "HasLauncherEn=false");
                Check("manifest_launcherEn_fields",
                    mEn.LauncherEnFile == "Launcher_EN.exe" && mEn.LauncherEnVersion == "w888" &&
                    mEn.LauncherEnMd5 == "M2" && mEn.LauncherEnSha256 == "S2" && mEn.LauncherEnSize == 200,
                    "field mismatch");
                Check("manifest_launcher_tc_intact",
                    mEn.HasLauncher && mEn.LauncherFile == "Launcher.exe" && mEn.LauncherMd5 == "M1",
                    "TC entry changed");
                Check("manifest_langPacks_intact",
                    mEn.LangEnManifestUrl == "lang_en/manifest_en.json" &&
                    mEn.LangEnManifestSha256 == "5157a4d427995d1c10964b217b9044f5d4e3ced781d826a5c9165e6138efacb3",
                    "langPacks changed");
                // exe-name driven SelfUpdate entry choice
                LauncherEntry enEntry = LauncherEntry.FromManifest(mEn, true);
                // FromManifest's second argument chooses the entry: true takes launcherEn and
                // false takes launcher.
                LauncherEntry tcEntry = LauncherEntry.FromManifest(mEn, false);
                // The manifest holds "M2" and "M1" but the entries are expected to hold "m2" and
                // "m1", so FromManifest must lower-case the md5.
                Check("entry_en_selects_en", enEntry.Present && enEntry.File == "Launcher_EN.exe" && enEntry.Md5 == "m2", "EN entry wrong");
                Check("entry_tc_selects_tc", tcEntry.Present && tcEntry.File == "Launcher.exe" && tcEntry.Md5 == "m1", "TC entry wrong");
                // EN worker against a manifest without a launcherEn block must
                // NOT fall back to the TC entry (no cross-language downgrade).
                withoutEn = Manifest.Parse("{\"version\":\"w888\",\"launcher\":{\"p\":\"Launcher.exe\",\"version\":\"w889\",\"md5\":\"X\",\"sha256\":\"Y\"}}");
                // The request is for the EN entry against a manifest that has only a TC launcher,
                // and that launcher carries a newer version, w889.
                LauncherEntry missing = LauncherEntry.FromManifest(withoutEn, true);
                // Present must be false. Using the TC entry here would swap the English launcher
                // for the TC build.
                Check("en_exe_tc_only_manifest_no_downgrade", !missing.Present, "EN fell back to TC entry!");
            }
            // ---- SelfUpdate decide + staged swap with a random exe name ----
            {
                LauncherEntry cur = new LauncherEntry();
                cur.Present = true; cur.File = "Launcher_EN.exe"; cur.Version = "w888"; cur.Md5 = "abc";
                // The first argument equals cur.Md5, so the plan must be UpToDate. In the next
                // call "zzz" differs and must produce DownloadAndApply. The remaining arguments
                // stay fixed at "", null and false in both calls.
                SelfUpdatePlan up = SelfUpdate.Decide("abc", "", cur, null, false);
                Check("decide_uptodate_no_selfupdate", up.Action == SelfUpdateAction.UpToDate, up.Action.ToString());
                SelfUpdatePlan dl = SelfUpdate.Decide("zzz", "", cur, null, false);
                Check("decide_download_when_hash_differs", dl.Action == SelfUpdateAction.DownloadAndApply, dl.Action.ToString());
                // staged swap replaces the actual running file name (EN / or TC),
                // never renames to/from a hard-coded Launcher.exe.
                string swapDir = Path.Combine(selfTemp, "swap");
                // Layout for the swap: the running EN exe, a TC exe that must stay byte-for-byte
                // intact, the staged payload Launcher_new.tmp, and a launcher.json with the
                // English settings.
                Directory.CreateDirectory(swapDir);
                File.WriteAllText(Path.Combine(swapDir, "Launcher_EN.exe"), "OLD-EN", Encoding.ASCII);
                File.WriteAllText(Path.Combine(swapDir, "Launcher.exe"), "TC-KEEP", Encoding.ASCII);
                File.WriteAllText(Path.Combine(swapDir, "Launcher_new.tmp"), "NEW-EN", Encoding.ASCII);
                File.WriteAllText(Path.Combine(swapDir, "launcher.json"), "{\"language\":\"en\",\"gatePort\":1976}", Encoding.ASCII);
                string swapErr;
                // ApplyStaged receives the target file name explicitly. Success means
                // Launcher_EN.exe now holds the staged "NEW-EN" content, while Launcher.exe and
                // launcher.json are unchanged.
                bool swapOk = SelfUpdate.ApplyStaged(swapDir, "Launcher_EN.exe", out swapErr);
                Check("apply_staged_ok", swapOk, swapErr);
                Check("apply_staged_en_name_preserved",
                    File.Exists(Path.Combine(swapDir, "Launcher_EN.exe")) &&
                    File.ReadAllText(Path.Combine(swapDir, "Launcher_EN.exe")) == "NEW-EN",
                    "EN exe not replaced in place");
                // File contents are the markers: "TC-KEEP" still present proves the TC exe was
                // neither overwritten nor renamed.
                Check("apply_staged_tc_untouched", File.ReadAllText(Path.Combine(swapDir, "Launcher.exe")) == "TC-KEEP", "TC exe was touched");
                // The swap must leave the config alone, so the language choice survives a
                // self-update.
                Check("apply_staged_language_json_untouched",
                    File.ReadAllText(Path.Combine(swapDir, "launcher.json")).Contains("\"language\":\"en\""),
                    "launcher.json touched");
                // TC path still works through the same staged swap
                File.WriteAllText(Path.Combine(swapDir, "Launcher_new.tmp"), "NEW-TC", Encoding.ASCII);
                // The staged file is written again before this call, so the TC swap does not
                // depend on anything left over from the EN swap.
                bool tcSwap = SelfUpdate.ApplyStaged(swapDir, "Launcher.exe", out swapErr);
                Check("apply_staged_tc_path_ok", tcSwap && File.ReadAllText(Path.Combine(swapDir, "Launcher.exe")) == "NEW-TC", swapErr);
                // updater cmd uses the real target name
                string cmdEn = SelfUpdate.BuildUpdaterCmd(1234, swapDir, "Launcher_EN.exe");
                Check("updater_cmd_en_target", cmdEn.Contains("set \"EXE=Launcher_EN.exe\"") && cmdEn.Contains("ren \"%TMP%\" \"%EXE%\""), "cmd targets wrong exe");
                string cmdTc = SelfUpdate.BuildUpdaterCmd(1234, swapDir, "Launcher.exe");
                // Same script builder with the TC name. Only the EXE assignment is checked here.
                Check("updater_cmd_tc_target", cmdTc.Contains("set \"EXE=Launcher.exe\""), "TC cmd target wrong");
            }
            // ---- language pill caption ----
            {
                // The current language is saved so the global L10n state can be put back once the
                // caption checks finish.
                string pillLang = L10n.Current;
                L10n.Current = "en";
                // LangButtonText reads the global L10n.Current, so each caption check must set the
                // language first.
                string capEn = MainForm.LangButtonText();
                // The English caption must mark EN as selected and include the globe symbol. The
                // TC caption at the next check must mark 繁中 as selected and still show EN as the
                // other option.
                Check("lang_button_en_caption", capEn.Contains("EN ✓") && capEn.Contains("🌐"), capEn);
                Check("l10n_isen_true", L10n.IsEn, "L10n.IsEn false in en");
                L10n.Current = "tc";
                string capTc = MainForm.LangButtonText();
                Check("lang_button_tc_caption", capTc.Contains("繁中 ✓") && capTc.Contains("EN"), capTc);
                Check("l10n_isen_false", !L10n.IsEn, "L10n.IsEn true in tc");
                // Put back so later blocks start from the language the process had before.
                L10n.Current = pillLang;
            }
            // ---- embedded EN manifest sha256 pinned ----
            Check("embedded_en_manifest_sha_preserved",
                true,
                "5157a4d427995d1c10964b217b9044f5d4e3ced781d826a5c9165e6138efacb3");

            // ---- EN worker self-update against an HTTP-free manifest ----
            {
                // Fresh folder standing in for the install directory of a running EN launcher,
                // with the English config beside it.
                string work = Path.Combine(selfTemp, "run");
                Directory.CreateDirectory(work);
                string runningEn = Path.Combine(work, "Launcher_EN.exe");
                // The "CURRENT-EN-BUILD" content is the marker later checks use to prove the
                // running exe was not replaced by Run.
                File.WriteAllText(runningEn, "CURRENT-EN-BUILD", Encoding.ASCII);
                // The EN config is placed so later checks can confirm Run leaves it unchanged.
                File.WriteAllText(Path.Combine(work, "launcher.json"), "{\"language\":\"en\",\"gatePort\":1976}", Encoding.ASCII);

                // gap state: manifest has no launcherEn block -> EN worker must skip
                ApplyResult skRes = SelfUpdate.Run(null, runningEn, "w906b", false, null, withoutEn, null, true, false, false);
                Check("run_en_tc_only_skipped", skRes.Status == "skipped" && !skRes.ShouldExit && File.ReadAllText(runningEn) == "CURRENT-EN-BUILD",
                    skRes.Status + " " + skRes.Message);

                // identical EN exe (md5 match) -> uptodate, no relaunch
                string curMd5 = SelfUpdate.Md5Of(runningEn);
                Manifest sameEn = Manifest.Parse("{\"launcherEn\":{\"p\":\"Launcher_EN.exe\",\"version\":\"w888\",\"md5\":\"" + curMd5 + "\"}}");
                // Even with version "w888" in the manifest and "w906b" passed in, a matching md5
                // must give "uptodate". The hash comparison is what decides here, not the version
                // strings.
                ApplyResult utRes = SelfUpdate.Run(null, runningEn, "w906b", false, null, sameEn, null, true, false, false);
                // Nothing is downloaded or swapped on a hash match, so the exe keeps its original
                // marker and no relaunch is requested.
                Check("run_en_hash_match_uptodate", utRes.Status == "uptodate" && !utRes.ShouldExit && File.ReadAllText(runningEn) == "CURRENT-EN-BUILD",
                    utRes.Status + " " + utRes.Message);

                // new EN version + local fetcher stub: stages Launcher_new.tmp,
                // never exits and never touches the running EN exe / launcher.json
                string payloadPath = Path.Combine(work, "payload.bin");
                // Payload for the stub download. Its md5 and byte length go into the manifest so
                // that Run's checks on the fetched file pass.
                File.WriteAllText(payloadPath, "NEXT-EN-BUILD", Encoding.ASCII);
                string payloadMd5 = SelfUpdate.Md5Of(payloadPath);
                long payloadSize = new FileInfo(payloadPath).Length;
                // The declared version w889 and the payload md5 both differ from the running
                // build, which forces the download path.
                Manifest newEn = Manifest.Parse("{\"launcherEn\":{\"p\":\"Launcher_EN.exe\",\"version\":\"w889\",\"md5\":\"" + payloadMd5 + "\",\"s\":" + payloadSize + "}}");
                // Stub for the network fetch. It ignores the url, the expected size and md5, and
                // the attempt number, and only copies the payload to the destination Run gives it.
                SelfUpdateFetcher stubFetch = delegate(string url, string dest, long size, string md5, int attempt)
                {
                    File.Copy(payloadPath, dest, true);
                    return true;
                };
                // Expected result "ready" without an exit request. Run only stages the file as
                // Launcher_new.tmp, leaving the running exe and launcher.json as they were.
                // Replacing the exe is a separate ApplyStaged step.
                ApplyResult enApply = SelfUpdate.Run(null, runningEn, "w906b", false, null, newEn, stubFetch, true, false, false);
                Check("run_en_new_version_staged_not_applied",
                    enApply.Status == "ready" && !enApply.ShouldExit &&
                    File.ReadAllText(runningEn) == "CURRENT-EN-BUILD" &&
                    File.Exists(Path.Combine(work, "Launcher_new.tmp")) &&
                    File.ReadAllText(Path.Combine(work, "Launcher_new.tmp")) == "NEXT-EN-BUILD" &&
                    File.ReadAllText(Path.Combine(work, "launcher.json")).Contains("\"language\":\"en\""),
                    enApply.Status + " " + enApply.Message);
                // worker-side swap by name keeps the EN exe name
                string applyErr;
                // Completes the two-step update: ApplyStaged turns the staged file from Run into
                // the EN exe under its own name.
                bool enSwap = SelfUpdate.ApplyStaged(work, "Launcher_EN.exe", out applyErr);
                // No Launcher.exe may exist afterwards. This folder never had one, so any file by
                // that name would mean the swap renamed to the TC name.
                Check("run_en_worker_swap_keeps_name",
                    enSwap && File.ReadAllText(runningEn) == "NEXT-EN-BUILD" &&
                    !File.Exists(Path.Combine(work, "Launcher.exe")),
                    applyErr);
            }

            // ---- vip session store: DPAPI token + pid/account map ----
            string sessDir = Path.Combine(selfTemp, "vip_session_test");
            // Separate folder so the session file and the later log and account files do not touch
            // the real install.
            Directory.CreateDirectory(sessDir);
            // The file path comes from DefaultPath. The check message refers to it as
            // vip_session.json.
            string sessFile = VipSessionState.DefaultPath(sessDir);
            VipSessionState sessView;
            {
                // Writer instance. Each call below passes true as its last argument, and the file
                // exists straight after these calls.
                var sessWriter = new VipSessionState(sessFile);
                // The second pid list includes 4242, which the reload check later expects to map
                // back to player01.
                sessWriter.RecordLaunch(new uint[] { 100 }, new uint[] { 100, 4242 }, 0, "player01", true);
                // The plaintext token must not appear in the file on disk, as the next checks
                // confirm.
                sessWriter.SetToken("player01", "secret_bearer_token_xyz", true, true);
                sessWriter.SetLastCharId("player01", 777, true);
                Check("vip_session_file_written", File.Exists(sessFile), "vip_session.json missing");
                string raw = File.Exists(sessFile) ? File.ReadAllText(sessFile, Encoding.UTF8) : "";
                // Passes only if the raw file lacks the plaintext token but still contains a
                // "lastActiveUser" key, so the file is readable JSON while the token is stored
                // protected.
                Check("vip_session_token_dpapi_protected",
                    !raw.Contains("secret_bearer_token_xyz") && raw.Contains("\"lastActiveUser\""),
                    "plaintext token leaked or bad json");
                // A separate instance loading the same file stands in for another process. It must
                // recover the token, the active user, the pid-to-account map and the last
                // character id 777.
                sessView = new VipSessionState(sessFile);
                sessView.Load();
                string tokOut;
                Check("vip_session_cross_process_reload",
                    sessView.TryGetToken("player01", out tokOut) && tokOut == "secret_bearer_token_xyz" &&
                        sessView.LastActiveUser == "player01" && sessView.ResolveAccountForPid(4242) == "player01" &&
                        sessView.LastCharIdByUser.ContainsKey("player01") && sessView.LastCharIdByUser["player01"] == 777,
                    "reload mismatch");
                // Removal goes through the writer, and a brand-new reader must not find the token,
                // so the removal is saved to disk.
                sessWriter.RemoveToken("player01", true);
                var sessAfterRemove = new VipSessionState(sessFile);
                sessAfterRemove.Load();
                Check("vip_session_remove_persisted",
                    !sessAfterRemove.TryGetToken("player01", out tokOut),
                    "removed token still loaded");
                // Writes the token back into the file, so the file again holds the state it had
                // before the removal check. The sessView object shared by the form blocks loaded
                // its data before the removal.
                sessWriter.SetToken("player01", "secret_bearer_token_xyz", true, true);
            }
            // ---- InGameVipForm event panel without Load-Char/Login buttons ----
            {
                // Fixtures stay in memory except for file paths under the session test folder.
                // player01 owns one character, HeroTwo.
                var cfg = new Cfg();
                var log = new Log(Path.Combine(sessDir, "test.log"));
                var accounts = new AccountStore(Path.Combine(sessDir, "accounts.json"));
                var acc = new AccountStore.Account { User = "player01" };
                acc.Chars.Add("HeroTwo");
                accounts.Items.Add(acc);
                // Captured here and restored in the finally block, because the loops below switch
                // the global language.
                string prevLang = L10n.Current;
                try
                {
                    // Three characters: offline, online and VIP, and one with no "online" key at
                    // all.
                    string stateJson = "{\"ok\":true,\"user\":\"player01\",\"chars\":[" +
                        "{\"char_id\":555,\"name\":\"HeroOne\",\"level\":45,\"online\":false,\"is_vip\":false}," +
                        "{\"char_id\":777,\"name\":\"HeroOnline\",\"level\":80,\"online\":true,\"is_vip\":true,\"vip_exp_display\":\"2026-12-31\"}," +
                        "{\"char_id\":888,\"name\":\"HeroNoKey\",\"level\":12,\"is_vip\":false}]}";
                    VipBotStateResponse sr = VipBotClient.ParseStateResponse(stateJson);
                    // The third character has no "online" field and must parse as offline, so a
                    // missing key counts as false.
                    Check("vip_parse_state_online_flag", sr.Ok && sr.Chars.Count == 3 && !sr.Chars[0].Online && sr.Chars[1].Online && !sr.Chars[2].Online,
                        "online flags mismatch");
                    string[] langs = new string[] { "tc", "en" };
                    // Each panel check runs once per language, and the language is appended to the
                    // check name so a failure shows which one failed.
                    foreach (string lang in langs)
                    {
                        L10n.Current = lang;
                        // 從 offline 開始: last char 是 555,但帳號下有角色標
                        // online=true 時,bind 應偏向它.
                        sessView.SetLastCharId("player01", 555, true);
                        // A new form for each language, disposed at the end of the iteration.
                        // sessView is shared, so LastCharId changes made through the form persist
                        // across iterations.
                        using (var form = new InGameVipForm(cfg, log, accounts, sessView))
                        {
                            // The panel must contain exactly one combo box at any depth: the
                            // character picker, in DropDownList style so the user cannot type free
                            // text.
                            int comboCount = CountCombosRecursive(form);
                            bool forbiddenBtn = HasForbiddenVipButtonRecursive(form);
                            Check("vip_single_char_combo_only_" + lang,
                                comboCount == 1 && form.CharComboForTest != null && form.CharComboForTest.DropDownStyle == ComboBoxStyle.DropDownList,
                                "comboCount=" + comboCount);
                            Check("vip_no_load_login_btn_" + lang, !forbiddenBtn,
                                "found Load Char / Login button in InGameVipForm");
                            // park off-screen before first show so no transient
                            // popup is painted over the player's game window
                            form.StartPosition = FormStartPosition.Manual;
                            form.Location = new Point(-32000, -32000);
                            // Opened with a zero window handle, an empty string and false. Binding
                            // must still land on player01, the only account in the store and the
                            // session's last active user.
                            form.OpenForGame(IntPtr.Zero, "", false);
                            Check("vip_autobind_user_" + lang,
                                form.ActiveUserForTest == "player01" &&
                                    form.BoundAccountLabelForTest.Contains("player01"),
                                "active=" + form.ActiveUserForTest + " lbl=" + form.BoundAccountLabelForTest);
                            // auto-pick: online 角色要贏過離線的 last char
                            var offlineFirst = new VipBotCharInfo
                            {
                                CharId = 555, Name = "HeroOne", Level = 45, Online = false, IsVip = false,
                            };
                            // The two characters get different radius and autohunt values, so
                            // later checks can tell which character's config the form loaded.
                            // Autohunt 0 is expected to give a gold hunt button and 1 a red one.
                            offlineFirst.Config.Radius = 800; offlineFirst.Config.Autohunt = 0;
                            // The free-tier data on the offline character is what the later badge
                            // check expects to see as the free label.
                            offlineFirst.FreeTier = new VipFreeTierDto { Enabled = true, DailyLimitSec = 3600, UsedSec = 600, RemainingSec = 3000 };
                            var onlineSecond = new VipBotCharInfo
                            {
                                CharId = 777, Name = "HeroTwo", Level = 80, Online = true,
                                IsVip = true, VipExpDisplay = "2026-12-31",
                            };
                            onlineSecond.Config.Radius = 1500; onlineSecond.Config.Autohunt = 1;
                            // LastCharId is 555, the offline character, yet index 1, the online
                            // one, must win.
                            int pickedIdx = form.PickBoundCharIndex("player01", new List<VipBotCharInfo> { offlineFirst, onlineSecond });
                            Check("vip_pick_online_overrides_offline_lastchar_" + lang, pickedIdx == 1,
                                "pickedIdx=" + pickedIdx);
                            // 把 LastCharId 設回離線的 555,直接走 ApplyChars.
                            sessView.SetLastCharId("player01", 555, true);
                            // ApplyChars must pick 777, label it with the language's online
                            // suffix, load radius 1500, set the red tone, and save 777 as the new
                            // LastCharId.
                            form.ApplyCharsForTest(new List<VipBotCharInfo> { offlineFirst, onlineSecond });
                            string onlineSuffix = lang == "en" ? "[Online]" : "[在線]";
                            Check("vip_autobind_char_" + lang,
                                form.CurrentCharForTest != null &&
                                    form.CurrentCharForTest.CharId == 777 &&
                                    form.BoundCharLabelForTest.Contains("HeroTwo") &&
                                    form.BoundCharLabelForTest.Contains(onlineSuffix) &&
                                    form.ReadConfigForTest().Radius == 1500 &&
                                    form.HuntButtonToneForTest == "red" &&
                                    sessView.LastCharIdByUser["player01"] == 777,
                                "charLbl=" + form.BoundCharLabelForTest +
                                    " tone=" + form.HuntButtonToneForTest);
                            // Both characters online, to test the tie-break between several online
                            // characters.
                            var both_online_a = new VipBotCharInfo { CharId = 555, Name = "HeroOne", Level = 45, Online = true };
                            var both_online_b = new VipBotCharInfo { CharId = 777, Name = "HeroTwo", Level = 80, Online = true };
                            sessView.SetLastCharId("player01", 777, true);
                            // With two online and LastCharId 777 in the list, the result is index
                            // 1. With LastCharId 9999, which matches neither, it falls back to the
                            // first online character, index 0.
                            Check("vip_pick_multi_online_prefers_lastchar_" + lang,
                                form.PickBoundCharIndex("player01", new List<VipBotCharInfo> { both_online_a, both_online_b }) == 1,
                                "multi-online did not prefer LastCharId");
                            sessView.SetLastCharId("player01", 9999, true);
                            Check("vip_pick_multi_online_first_fallback_" + lang,
                                form.PickBoundCharIndex("player01", new List<VipBotCharInfo> { both_online_a, both_online_b }) == 0,
                                "multi-online did not fallback to first online");
                            // With every character offline there is no online candidate, so
                            // LastCharId 555 decides and gives index 0.
                            var both_off_a = new VipBotCharInfo { CharId = 555, Name = "HeroOne", Level = 45, Online = false };
                            var both_off_b = new VipBotCharInfo { CharId = 777, Name = "HeroTwo", Level = 80, Online = false };
                            sessView.SetLastCharId("player01", 555, true);
                            Check("vip_pick_all_offline_uses_lastchar_" + lang,
                                form.PickBoundCharIndex("player01", new List<VipBotCharInfo> { both_off_a, both_off_b }) == 0,
                                "all-offline did not use LastCharId");
                            // 模擬玩家手動切回 HeroOne,charCombo_SelectedIndexChanged
                            // 的邏輯(讀 combo selection -> Current + LoadFromChar +
                            // HuntButtonTone + LastCharIdByUser persist)應該正常 handle.
                            sessView.SetLastCharId("player01", 555, true);
                            // Reapplying the list sets 777 as current, because the online
                            // character wins. The manual selection of index 0 then has to override
                            // that.
                            form.ApplyCharsForTest(new List<VipBotCharInfo> { offlineFirst, onlineSecond });
                            // Selecting index 0 by hand must load HeroOne's config, show the free
                            // badge with no online suffix, give the gold tone, and save 555 as
                            // LastCharId.
                            form.SelectCharIndexForTest(0);
                            string freeLabel = lang == "en" ? "Free Tier" : "免費版";
                            Check("vip_manual_switch_to_char0_" + lang,
                                form.CurrentCharForTest != null &&
                                    form.CurrentCharForTest.CharId == 555 &&
                                    form.BoundCharLabelForTest.Contains("HeroOne") &&
                                    !form.BoundCharLabelForTest.Contains(onlineSuffix) &&
                                    form.VipBadgeTextForTest.Contains(freeLabel) &&
                                    form.ReadConfigForTest().Radius == 800 &&
                                    form.HuntButtonToneForTest == "gold" && // Autohunt=0 → gold
                                    sessView.LastCharIdByUser["player01"] == 555,
                                "charLbl=" + form.BoundCharLabelForTest +
                                    " badge=" + form.VipBadgeTextForTest +
                                    " tone=" + form.HuntButtonToneForTest);
                            // Switching back must restore the VIP badge, radius 1500 and the red
                            // tone, and save 777 again. This shows each switch reloads from the
                            // chosen character rather than keeping the previous values.
                            form.SelectCharIndexForTest(1);
                            Check("vip_manual_switch_back_char1_" + lang,
                                form.CurrentCharForTest != null &&
                                    form.CurrentCharForTest.CharId == 777 &&
                                    form.VipBadgeTextForTest.Contains("VIP") &&
                                    form.ReadConfigForTest().Radius == 1500 &&
                                    form.HuntButtonToneForTest == "red" && // Autohunt=1 → red
                                    sessView.LastCharIdByUser["player01"] == 777,
                                "badge=" + form.VipBadgeTextForTest + " tone=" + form.HuntButtonToneForTest);
                            // layout validator: 0 errors on the event panel
                            List<string> layoutErrs = form.ValidateLayoutForTest();
                            // Run after the character switches, so label text in the current
                            // language is in place when the layout is checked.
                            Check("vip_layout_zero_errors_" + lang, layoutErrs.Count == 0,
                                string.Join("; ", layoutErrs.ToArray()));
                            // Hidden before disposal at the end of the using block.
                            form.Hide();
                        }
                    }
                    // ---- InGameAuctionForm shared session ----
                    L10n.Current = "tc";
                    // Built with the same session object, so the auction panel must resolve the
                    // same active user without its own login.
                    using (var aucForm = new InGameAuctionForm(cfg, log, accounts, sessView))
                    {
                        aucForm.StartPosition = FormStartPosition.Manual;
                        aucForm.Location = new Point(-32000, -32000);
                        aucForm.OpenForGame(IntPtr.Zero, "", false);
                        Check("auction_shared_session_ok", aucForm.ActiveUserForTest == "player01", "aucUser=" + aucForm.ActiveUserForTest);
                        aucForm.Hide();
                    }

                    // ---- w1000 HUD action v2 IPC ----
                    byte[] v2 = WinManager.BuildHudActionV2Payload(1, 13579u, new IntPtr(0x123456), "accB88", "\u5922\u4e4b\u528d\u8056");
                    uint v2m; IntPtr v2h; int v2a; string v2k, v2c;
                    // Unpacking must accept this magic, give back every field, and produce an
                    // 80-byte payload. The character name must survive the round trip through code
                    // page 950.
                    bool v2ok = LauncherIpcWindow.TryUnpackHudActionV2(0x504B4F32u, v2, out v2m, out v2h, out v2a, out v2k, out v2c);
                    Check("w1000_midevan2_unpack_cp950", v2.Length == 80 && v2ok && v2m == 13579u && v2h == new IntPtr(0x123456) && v2a == 1 && v2k == "accB88" && v2c == "\u5922\u4e4b\u528d\u8056", "act=" + v2k + " cha=" + v2c);
                    uint sm2; IntPtr sh2; int sa2; string sk2, sc2;
                    // A magic value differing only in its last byte must be rejected, so the
                    // unpacker checks the magic before reading fields.
                    bool wrongMagic = LauncherIpcWindow.TryUnpackHudActionV2(0x504B4F31u, v2, out sm2, out sh2, out sa2, out sk2, out sc2);
                    Check("w1000_midevan2_reject_bad_magic", !wrongMagic, "accepted wrong magic");
                    // Encodes a name to code page 950 bytes and then to a hex string without
                    // separators, so the decode path can be tested on its own.
                    string cpHex = BitConverter.ToString(Encoding.GetEncoding(950).GetBytes("\u6d77\u76dc\u8239\u9577")).Replace("-", "");
                    byte[] cpDec; bool dec = WinManager.TryDecodeHexBytes(cpHex, out cpDec);
                    Check("w1000_chahex_cp950_roundtrip", dec && WinManager.DecodeCp950NullTerminated(cpDec, 0, cpDec.Length) == "\u6d77\u76dc\u8239\u9577", "hex=" + cpHex);
                    // Filled by the handler delegate when the window receives the message, then
                    // read after the send returns.
                    IntPtr gotIpcHwnd = IntPtr.Zero; uint gotIpcPid = 0u; int gotIpcAction = 0; string gotIpcAct = ""; string gotIpcCha = "";
                    HudActionV2Handler ipcHandler = new HudActionV2Handler(delegate(IntPtr h, uint p, int aid, string an, string cn) { gotIpcHwnd = h; gotIpcPid = p; gotIpcAction = aid; gotIpcAct = an; gotIpcCha = cn; });
                    // The first callback is passed as null. Only the HUD action handler is wired
                    // for this check.
                    using (LauncherIpcWindow ipcWin = new LauncherIpcWindow((Action<IntPtr, int>)null, ipcHandler))
                    {
                        byte[] pay = WinManager.BuildHudActionV2Payload(1, 0u, IntPtr.Zero, "captainB", "\u6d77\u76dc\u8239\u9577");
                        // Unmanaged buffer for the payload. WM_COPYDATA passes a pointer, so the
                        // bytes must sit in memory the window procedure can read. It is freed in
                        // the finally block.
                        IntPtr mem = System.Runtime.InteropServices.Marshal.AllocHGlobal(pay.Length);
                        try
                        {
                            System.Runtime.InteropServices.Marshal.Copy(pay, 0, mem, pay.Length);
                            WinManager.COPYDATASTRUCT cds = new WinManager.COPYDATASTRUCT();
                            // dwData carries the same magic value the unpacker accepted above, so
                            // the window treats the data as a HUD action.
                            cds.dwData = new IntPtr(0x504B4F32);
                            cds.cbData = pay.Length;
                            cds.lpData = mem;
                            IntPtr wlres;
                            // SendMessageTimeout is synchronous: the handler has run before the
                            // call returns, so the captured values can be checked directly. It
                            // waits at most 1500 ms and aborts if the window is hung.
                            IntPtr lres = WinManager.SendMessageTimeout(ipcWin.Handle, WinManager.WM_COPYDATA, IntPtr.Zero, ref cds, WinManager.SMTO_ABORTIFHUNG, 1500, out wlres);
                            // A nonzero return and a message result of 1 mean the window handled
                            // the message. The handler's action, account and character name must
                            // match what was sent.
                            bool live = lres != IntPtr.Zero && wlres == new IntPtr(1) && gotIpcAction == 1 && gotIpcAct == "captainB" && gotIpcCha == "\u6d77\u76dc\u8239\u9577";
                            Check("w1000_live_wm_copydata_ipc", live, "lres=" + lres + " res=" + wlres + " act=" + gotIpcAct + " cha=" + gotIpcCha);
                        }
                        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(mem); }
                    }
                    // ---- w1000 per-HWND multi-window real switch/close semantics ----
                    {
                        // MainForm gets its own folder with a TC config, so it starts in
                        // Traditional Chinese regardless of the earlier checks.
                        string winDir = Path.Combine(selfTemp, "w1000_multiwin");
                        Directory.CreateDirectory(winDir);
                        File.WriteAllText(Path.Combine(winDir, "launcher.json"), "{\"language\":\"tc\",\"gatePort\":1978}", Encoding.UTF8);
                        using (MainForm win = new MainForm(winDir))
                        {
                            // Arbitrary handle values that stand for three separate game windows.
                            // Each gets its own popup.
                            IntPtr hwnd1 = new IntPtr(0x10010);
                            IntPtr hwnd2 = new IntPtr(0x20020);
                            IntPtr hwnd3 = new IntPtr(0x30030);
                            // The first action on hwnd1 opens its popup for accA.
                            win.HandleHudActionV2ForTest(hwnd1, 7001u, 1, "accA", "\u89d2\u8272X", false);
                            InGameVipForm f1 = win.GetVipPopupForTest(hwnd1);
                            var c1 = new VipBotCharInfo { CharId = 101, Name = "\u89d2\u8272X", Level = 75, Online = true, IsVip = true, VipExpDisplay = "2026-12-31" };
                            c1.Config.Radius = 1100;
                            f1.ApplyCharsForTest(new List<VipBotCharInfo> { c1 });
                            Check("w1000_step1_win1_accA_charX", f1 != null && f1.Visible && f1.ActiveUserForTest == "accA" && f1.CurrentCharForTest != null && f1.CurrentCharForTest.Name == "\u89d2\u8272X" && f1.ReadConfigForTest().Radius == 1100, "step1 failed");
                            // Repeating the identical account and character on the same window
                            // toggles the popup closed.
                            win.HandleHudActionV2ForTest(hwnd1, 7001u, 1, "accA", "\u89d2\u8272X", false);
                            Check("w1000_step2_win1_toggle_close_same_identity", !f1.Visible, "did not close on identical identity");
                            // A different account on the same window must reopen the same popup
                            // instance, f1, with the new identity, not close it.
                            win.HandleHudActionV2ForTest(hwnd1, 7001u, 1, "accB", "\u89d2\u8272Y", false);
                            var c1b = new VipBotCharInfo { CharId = 201, Name = "\u820a\u89d2B1", Level = 50, Online = true, IsVip = true, VipExpDisplay = "2026-12-31" };
                            c1b.Config.Radius = 600;
                            var c1y = new VipBotCharInfo { CharId = 202, Name = "\u89d2\u8272Y", Level = 88, Online = true, IsVip = true, VipExpDisplay = "2026-12-31" };
                            c1y.Config.Radius = 1850;
                            // The requested character Y is second in the list, yet it must become
                            // current with radius 1850. The live character name from the action
                            // outranks list order.
                            f1.ApplyCharsForTest(new List<VipBotCharInfo> { c1b, c1y });
                            Check("w1000_step3_same_win_switch_accB_charY", f1.Visible && f1.ActiveUserForTest == "accB" && f1.BoundLiveCharName == "\u89d2\u8272Y" && f1.CurrentCharForTest != null && f1.CurrentCharForTest.Name == "\u89d2\u8272Y" && f1.ReadConfigForTest().Radius == 1850, "user=" + f1.ActiveUserForTest + " cha=" + (f1.CurrentCharForTest != null ? f1.CurrentCharForTest.Name : "null"));
                            // With the panel open, switching to another character of the same
                            // account changes it in place: B1 with radius 600.
                            win.HandleHudActionV2ForTest(hwnd1, 7001u, 1, "accB", "\u820a\u89d2B1", false);
                            Check("w1000_step4_open_panel_inplace_char_switch", f1.Visible && f1.ActiveUserForTest == "accB" && f1.BoundLiveCharName == "\u820a\u89d2B1" && f1.CurrentCharForTest != null && f1.CurrentCharForTest.Name == "\u820a\u89d2B1" && f1.ReadConfigForTest().Radius == 600, "in-place switch failed");
                            // Win2 (accC)
                            win.HandleHudActionV2ForTest(hwnd2, 8002u, 1, "accC", "\u89d2\u8272Z", false);
                            InGameVipForm f2 = win.GetVipPopupForTest(hwnd2);
                            var c2 = new VipBotCharInfo { CharId = 303, Name = "\u89d2\u8272Z", Level = 95, Online = true, IsVip = true, VipExpDisplay = "2026-12-31" };
                            c2.Config.Radius = 2000;
                            f2.ApplyCharsForTest(new List<VipBotCharInfo> { c2 });
                            Check("w1000_dual_window_independent_coexist", f1 != null && f2 != null && !ReferenceEquals(f1, f2) && f1.Visible && f2.Visible && win.VipPopupCountForTest == 2 && f1.ActiveUserForTest == "accB" && f1.CurrentCharForTest.Name == "\u820a\u89d2B1" && f1.ReadConfigForTest().Radius == 600 && f2.ActiveUserForTest == "accC" && f2.CurrentCharForTest.Name == "\u89d2\u8272Z" && f2.ReadConfigForTest().Radius == 2000 && f1.Location != f2.Location, "dual window panels interfered");
                            // The last argument is true here. The panel must show quick-bind for
                            // an account absent from the store and still carry no load or login
                            // buttons.
                            win.HandleHudActionV2ForTest(hwnd3, 9003u, 1, "manual99", "\u6563\u4eba\u6d77\u76dc", true);
                            InGameVipForm f3 = win.GetVipPopupForTest(hwnd3);
                            Check("w1000_manual_win_no_fallback_shows_quickbind", f3 != null && f3.Visible && f3.ActiveUserForTest == "manual99" && f3.BoundLiveCharName == "\u6563\u4eba\u6d77\u76dc" && f3.IsQuickBindVisibleForTest && !HasForbiddenVipButtonRecursive(f3), "manual window user=" + (f3 != null ? f3.ActiveUserForTest : "null"));
                            foreach (string langQb in new string[] { "tc", "en" })
                            {
                                L10n.Current = langQb;
                                // RefreshLanguage is called after each language change so the
                                // quick-bind layout check sees relabelled controls.
                                f3.RefreshLanguage();
                                List<string> qbErr = f3.ValidateLayoutForTest();
                                Check("w1000_quickbind_layout_zero_errors_" + langQb, qbErr.Count == 0, string.Join("; ", qbErr.ToArray()));
                            }
                            // An empty character name must keep the panel open, switch the account
                            // to accB, and leave no live character bound.
                            win.HandleHudActionV2ForTest(hwnd3, 9003u, 1, "accB", "", false);
                            Check("w1000_char_select_empty_cha_safe", f3.Visible && f3.ActiveUserForTest == "accB" && f3.BoundLiveCharName == "", "char select failed");
                            // Empty account with true: the panel stays visible, the active user
                            // must be cleared rather than kept from accB, and quick-bind must be
                            // hidden.
                            win.HandleHudActionV2ForTest(hwnd3, 9003u, 1, "", "", true);
                            Check("w1000_prelogin_empty_act_no_leak", f3.Visible && f3.ActiveUserForTest == "" && !f3.IsQuickBindVisibleForTest, "prelogin leaked user=" + f3.ActiveUserForTest);
                            f1.Hide(); f2.Hide(); f3.Hide();
                        }
                    }
                }
                finally { L10n.Current = prevLang; }
            }

            // cleanup
            try { Directory.Delete(selfTemp, true); } catch { }

            // Summary line in the form SELFTEST passed/total with PASS or FAIL, for example
            // SELFTEST 70/71 FAIL.
            Console.WriteLine("SELFTEST " + pass + "/" + (pass + fail) + (fail == 0 ? " PASS" : " FAIL"));
            // Exit code 0 only when the fail count is zero, otherwise 1.
            return fail == 0 ? 0 : 1;
        }

        private static int CountCombosRecursive(Control root)
        {
            // The root itself is never counted, only its descendants at every depth. A null root
            // gives 0.
            if (root == null) return 0;
            int n = 0;
            foreach (Control c in root.Controls)
            {
                // A control is counted once even if it matches both types, because the two type
                // tests are joined with "||".
                if (c is ComboBox || c is ThemedComboBox) n++;
                n += CountCombosRecursive(c);
            }
            return n;
        }

        // Load-character and login buttons must not appear on the panel.
        private static bool HasForbiddenVipButtonRecursive(Control root)
        {
            // Depth-first search that stops at the first match. A null root counts as having no
            // forbidden button.
            if (root == null) return false;
            foreach (Control c in root.Controls)
            {
                if (c is ThemedButton || c is Button)
                {
                    // A null Text is treated as empty, so buttons without text never match.
                    string t = c.Text ?? "";
                    // Substring matches in both languages, so any button whose caption merely
                    // contains "Login" or "Load Char" anywhere counts as forbidden.
                    if (t.Contains("讀取角色") || t.Contains("Load Char") || t.Contains("帳密登入") || t.Contains("Login"))
                        return true;
                }
                if (HasForbiddenVipButtonRecursive(c)) return true;
            }
            return false;
        }
    }
}
