// Stand-in for the game portal, used to run and test the launcher: lays out a demo portal folder
// (client files, manifest and part zips, English overlay, announcement, VIP data, web pages and a
// sample launcher.json) and republishes it after a client file changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

using IxdeVio;

namespace IxdeVio.Stubs
{
    public static class PortalLayout
    {
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        static readonly DateTimeOffset ZipTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Creates a complete demo portal under root for http://127.0.0.1:port. gameExePath and
        /// launcherExePath may be null to leave the game client exe or the launcher entry out.
        /// </summary>
        public static void Build(string root, int port, string gameExePath, string launcherExePath)
        {
            string site = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            string client = Path.Combine(root, "client");
            Directory.CreateDirectory(client);

            // Game client files: (path, part index, content).
            List<object[]> files = new List<object[]>();
            files.Add(new object[] { "data/map01.dat", 1, Pattern(6000, 1) });
            files.Add(new object[] { "data/sound/bgm.dat", 1, Pattern(9000, 2) });
            files.Add(new object[] { "scripts/table/skill.bin", 2, Pattern(3000, 3) });
            files.Add(new object[] { "system/config.ini", 2, Utf8.GetBytes("[Game]\r\nLanguage=zh-TW\r\nGateHost=127.0.0.1\r\nGatePort=1978\r\nWindowed=1\r\nWidth=1024\r\nHeight=768\r\n") });
            files.Add(new object[] { "readme.txt", 2, Utf8.GetBytes(Repeat("遊戲說明：這是測試用的遊戲用戶端檔案。\r\n", 40)) });
            if (gameExePath != null) files.Add(new object[] { "system/Game.exe", 2, File.ReadAllBytes(gameExePath) });
            List<object> fileList = new List<object>();
            foreach (object[] f in files)
            {
                string p = (string)f[0];
                WriteBytes(Path.Combine(client, p), (byte[])f[2]);
                Dictionary<string, object> e = new Dictionary<string, object>();
                e["p"] = p;
                e["s"] = 0;
                e["h"] = "";
                e["b"] = (int)f[1];
                fileList.Add(e);
            }

            // English overlay: served under client/lang_en/, listed in lang_en/manifest_en.json.
            WriteBytes(Path.Combine(client, "lang_en", "readme.txt"), Utf8.GetBytes(Repeat("Game readme: this is a test game client file.\r\n", 40)));
            WriteBytes(Path.Combine(client, "lang_en", "system", "config.ini"), Utf8.GetBytes("[Game]\r\nLanguage=en\r\nGateHost=127.0.0.1\r\nGatePort=1978\r\nWindowed=1\r\nWidth=1024\r\nHeight=768\r\n"));
            List<object> enFiles = new List<object>();
            foreach (string p in new string[] { "readme.txt", "system/config.ini" })
            {
                Dictionary<string, object> e = new Dictionary<string, object>();
                e["p"] = p;
                e["s"] = 0;
                e["h"] = "";
                enFiles.Add(e);
            }
            Dictionary<string, object> enMan = new Dictionary<string, object>();
            enMan["version"] = "1.0.0";
            enMan["lang"] = "en";
            enMan["files"] = enFiles;
            WriteBytes(Path.Combine(client, "lang_en", "manifest_en.json"), Utf8.GetBytes(JsonMini.Write(enMan)));

            Dictionary<string, object> man = new Dictionary<string, object>();
            man["version"] = "1.0.0";
            man["files"] = fileList;
            man["parts"] = new List<object>
            {
                PartEntry(1, "parts/part1.zip"),
                PartEntry(2, "parts/part2.zip")
            };
            man["dirs"] = new List<object> { "log", "user", "screenshots" };
            man["delete"] = new List<object> { "data/obsolete.dat" };
            man["totalSize"] = 0;
            man["fileCount"] = 0;
            if (launcherExePath != null)
            {
                File.Copy(launcherExePath, Path.Combine(client, "Launcher.exe"), true);
                File.Copy(launcherExePath, Path.Combine(client, "Launcher_EN.exe"), true);
                man["launcher"] = LauncherEntry("Launcher.exe");
                man["launcherEn"] = LauncherEntry("Launcher_EN.exe");
            }
            Dictionary<string, object> langEn = new Dictionary<string, object>();
            langEn["manifestUrl"] = "lang_en/manifest_en.json";
            langEn["manifestSha256"] = "";
            Dictionary<string, object> langPacks = new Dictionary<string, object>();
            langPacks["en"] = langEn;
            man["langPacks"] = langPacks;
            WriteBytes(Path.Combine(client, "manifest.json"), Utf8.GetBytes(JsonMini.Write(man)));
            Publish(root);

            WriteBytes(Path.Combine(client, "announcement.json"), Utf8.GetBytes(JsonMini.Write(Announcement())));
            WriteBytes(Path.Combine(root, "vip_data.json"), Utf8.GetBytes(JsonMini.Write(VipData())));
            WritePage(root, "wheel.html", "Lucky Wheel", "Spin the wheel once a day for a prize.");
            WritePage(root, "sign.html", "Daily Sign-in", "Sign in every day to collect rewards.");
            WritePage(root, "topup-gift.html", "Top-up Gifts", "Gifts for every top-up tier.");
            WritePage(root, "auction.html", "Auction House", "Bid on items from other players.");
            WriteBytes(Path.Combine(root, "launcher.json.sample"), Utf8.GetBytes(JsonMini.Write(LauncherJson(site))));
        }

        /// <summary>
        /// Republishes root/client: recomputes size and md5 of every manifest file from disk (an
        /// entry whose file is gone is dropped), rebuilds the part zips and parts[], and refreshes
        /// the launcher entries and the English overlay pin.
        /// </summary>
        public static void Rehash(string root)
        {
            Publish(root);
        }

        static void Publish(string root)
        {
            string client = Path.Combine(root, "client");
            string manPath = Path.Combine(client, "manifest.json");
            Dictionary<string, object> man = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(manPath, Encoding.UTF8)));

            List<object> files = new List<object>();
            long total = 0;
            foreach (object o in JsonMini.AsList(JsonMini.Get(man, "files")) ?? new List<object>())
            {
                Dictionary<string, object> e = JsonMini.AsObj(o);
                string full = Path.Combine(client, JsonMini.Str(e, "p", "").Replace('/', Path.DirectorySeparatorChar));
                if (e == null || !File.Exists(full)) continue;
                byte[] data = File.ReadAllBytes(full);
                e["s"] = (long)data.Length;
                e["h"] = Md5(data);
                total += data.Length;
                files.Add(e);
            }
            files.Sort(delegate(object a, object b) { return string.CompareOrdinal(JsonMini.Str(JsonMini.AsObj(a), "p", ""), JsonMini.Str(JsonMini.AsObj(b), "p", "")); });
            man["files"] = files;
            man["totalSize"] = total;
            man["fileCount"] = files.Count;

            List<object> parts = JsonMini.AsList(JsonMini.Get(man, "parts")) ?? new List<object>();
            foreach (object o in parts)
            {
                Dictionary<string, object> pe = JsonMini.AsObj(o);
                long idx = JsonMini.Num(pe, "i", 0);
                string zipPath = Path.Combine(client, JsonMini.Str(pe, "name", "").Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
                string tmp = zipPath + ".tmp";
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                using (ZipArchive za = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    foreach (object fo in files)
                    {
                        Dictionary<string, object> fe = JsonMini.AsObj(fo);
                        if (JsonMini.Num(fe, "b", -1) != idx) continue;
                        string p = JsonMini.Str(fe, "p", "");
                        ZipArchiveEntry ent = za.CreateEntry(p, CompressionLevel.Optimal);
                        ent.LastWriteTime = ZipTime;
                        byte[] data = File.ReadAllBytes(Path.Combine(client, p.Replace('/', Path.DirectorySeparatorChar)));
                        using (Stream s = ent.Open()) s.Write(data, 0, data.Length);
                    }
                }
                Replace(tmp, zipPath);
                byte[] zip = File.ReadAllBytes(zipPath);
                pe["size"] = (long)zip.Length;
                pe["md5"] = Md5(zip);
            }

            foreach (string key in new string[] { "launcher", "launcherEn" })
            {
                Dictionary<string, object> le = JsonMini.AsObj(JsonMini.Get(man, key));
                if (le == null) continue;
                string full = Path.Combine(client, JsonMini.Str(le, "p", "").Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(full)) continue;
                byte[] data = File.ReadAllBytes(full);
                le["md5"] = Md5(data);
                le["sha256"] = Sha256(data);
                le["s"] = (long)data.Length;
            }

            Dictionary<string, object> lp = JsonMini.AsObj(JsonMini.Get(man, "langPacks"));
            Dictionary<string, object> en = lp == null ? null : JsonMini.AsObj(JsonMini.Get(lp, "en"));
            if (en != null)
            {
                string rel = JsonMini.Str(en, "manifestUrl", "lang_en/manifest_en.json");
                string enPath = Path.Combine(client, rel.Replace('/', Path.DirectorySeparatorChar));
                string enDir = Path.GetDirectoryName(enPath);
                Dictionary<string, object> enMan = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(enPath, Encoding.UTF8)));
                foreach (object o in JsonMini.AsList(JsonMini.Get(enMan, "files")) ?? new List<object>())
                {
                    Dictionary<string, object> e = JsonMini.AsObj(o);
                    string full = Path.Combine(enDir, JsonMini.Str(e, "p", "").Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(full)) continue;
                    byte[] data = File.ReadAllBytes(full);
                    e["s"] = (long)data.Length;
                    e["h"] = Md5(data);
                }
                byte[] enBytes = Utf8.GetBytes(JsonMini.Write(enMan));
                WriteBytes(enPath, enBytes);
                en["manifestSha256"] = Sha256(enBytes);
            }

            WriteBytes(manPath, Utf8.GetBytes(JsonMini.Write(man)));
        }

        // ---------------- content ----------------
        static Dictionary<string, object> PartEntry(int i, string name)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["i"] = i;
            p["name"] = name;
            p["size"] = 0;
            p["md5"] = "";
            return p;
        }

        static Dictionary<string, object> LauncherEntry(string file)
        {
            Dictionary<string, object> l = new Dictionary<string, object>();
            l["p"] = file;
            l["file"] = file;
            l["version"] = "1.0.0";
            l["md5"] = "";
            l["sha256"] = "";
            l["s"] = 0;
            return l;
        }

        static Dictionary<string, object> Announcement()
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            a["id"] = "ann-2024-003";
            a["version"] = "1.0.0";
            a["title"] = "春季改版上線";
            a["body"] = "新地圖與新技能已開放，祝各位冒險愉快。";
            a["title_en"] = "Spring update is live";
            a["body_en"] = "New maps and skills are open. Enjoy your adventure.";
            a["tsIso"] = "2024-03-15T10:00:00+08:00";
            a["history"] = new List<object>
            {
                HistoryEntry("2024-03-15", "春季改版上線", "新地圖與新技能已開放。", "Spring update is live", "New maps and skills are open."),
                HistoryEntry("2024-02-20", "例行維護完成", "伺服器維護已結束，感謝耐心等候。", "Maintenance finished", "Server maintenance is over. Thank you for waiting."),
                HistoryEntry("2024-01-05", "新年活動", "新年簽到活動開始。", "New Year event", "The New Year sign-in event has started.")
            };
            return a;
        }

        static Dictionary<string, object> HistoryEntry(string date, string title, string body, string titleEn, string bodyEn)
        {
            Dictionary<string, object> h = new Dictionary<string, object>();
            h["date"] = date;
            h["title"] = title;
            h["body"] = body;
            h["title_en"] = titleEn;
            h["body_en"] = bodyEn;
            return h;
        }

        static Dictionary<string, object> VipData()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["accounts"] = new List<object>
            {
                Account("player01", "pass1234",
                    Char(555, "HeroOne", 45, "Swordsman", "Town", false),
                    Char(777, "HeroTwo", 62, "Archer", "Frost Valley", true)),
                Account("player02", "pass5678",
                    Char(901, "MageThree", 30, "Mage", "Desert", false))
            };
            d["free_tier_daily_sec"] = 3600;
            return d;
        }

        static Dictionary<string, object> Account(string user, string pass, params object[] chars)
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            a["user"] = user;
            a["pass"] = pass;
            a["chars"] = new List<object>(chars);
            return a;
        }

        static Dictionary<string, object> Char(int id, string name, int level, string job, string map, bool online)
        {
            Dictionary<string, object> c = new Dictionary<string, object>();
            c["char_id"] = id;
            c["name"] = name;
            c["level"] = level;
            c["job"] = job;
            c["map"] = map;
            c["online"] = online;
            return c;
        }

        static Dictionary<string, object> LauncherJson(string site)
        {
            // Keys as Cfg.Save writes them, except installDir, which the launcher then defaults.
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["baseUrl"] = site + "/client/";
            o["gateHost"] = "127.0.0.1";
            o["gatePort"] = 1978;
            o["gameExeDir"] = "";
            o["miniTopMost"] = 1;
            o["miniX"] = -1;
            o["miniY"] = -1;
            o["hotkey"] = "Ctrl+Alt+H";
            o["theme"] = "A";
            o["apiBaseUrl"] = site;
            o["wheelUrl"] = site + "/wheel.html";
            o["signInUrl"] = site + "/sign.html";
            o["topupGiftUrl"] = site + "/topup-gift.html";
            o["topupLayout"] = "B";
            o["autoRelaunch"] = false;
            o["autoRelaunchDelaySec"] = 15;
            o["autoRelaunchCloseDead"] = true;
            o["autoRelaunchCooldownSec"] = 60;
            o["language"] = "tc";
            return o;
        }

        static void WritePage(string root, string name, string title, string text)
        {
            string html =
                "<!DOCTYPE html>\n" +
                "<!-- Stand-in for the game portal, used to run and test the launcher. -->\n" +
                "<html><head><meta charset=\"utf-8\"><title>" + title + "</title></head>\n" +
                "<body>\n<h1>" + title + "</h1>\n<p>" + text + "</p>\n</body></html>\n";
            WriteBytes(Path.Combine(root, name), Utf8.GetBytes(html));
        }

        // ---------------- helpers ----------------
        /// <summary>Deterministic bytes of the given length.</summary>
        static byte[] Pattern(int len, int seed)
        {
            byte[] b = new byte[len];
            uint x = (uint)(seed * 2654435761u) | 1u;
            for (int i = 0; i < len; i++)
            {
                x = x * 1664525u + 1013904223u;
                b[i] = (byte)(x >> 24);
            }
            return b;
        }

        static string Repeat(string s, int n)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++) sb.Append(s);
            return sb.ToString();
        }

        static void WriteBytes(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            Replace(tmp, path);
        }

        static void Replace(string tmp, string path)
        {
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        static string Md5(byte[] data)
        {
            using (MD5 h = MD5.Create()) return Hex(h.ComputeHash(data));
        }

        static string Sha256(byte[] data)
        {
            using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(data));
        }

        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
