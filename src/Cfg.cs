/*
 * Holds the launcher's settings as public fields with built-in defaults, reads them from a JSON
 * file through JsonMini, and writes them back. Load starts from those defaults and overrides each
 * value the file supplies, then clamps or normalizes a few of them. When no file exists, an
 * executable name containing "_EN" switches the language and gate port instead. Save writes every
 * field, passing URLs through the Resolve methods and numbers through the same clamps.
 * ResolveGameDir and the URL Resolve methods give callers usable values even when a field is
 * blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxdeVio
{
    /// <summary>
    /// Fields are public and mutable; their initial values are what Load keeps for any key the file
    /// lacks.
    /// </summary>
    public sealed class Cfg
    {
        public string BaseUrl = "https://game-portal.example/client/files/";
        public string InstallDir = "";
        public string GateHost = "203.0.113.10";
        public int GatePort = 1978;
        public string GameExeDir = "";
        public bool MiniTopMost = true;
        public int MiniX = -1, MiniY = -1;
        public string Hotkey = "Ctrl+Alt+H";
        public string Theme = "A";
        public string ApiBaseUrl = "https://game-portal.example";
        public string WheelUrl = "https://game-portal.example/wheel.html";
        public string SignInUrl = "https://game-portal.example/sign.html";
        public string TopupGiftUrl = "https://game-portal.example/topup-gift.html";
        public string TopupLayout = "B";
        public bool AutoRelaunch = false;
        public int AutoRelaunchDelaySec = 15;
        public bool AutoRelaunchCloseDead = true;
        public int AutoRelaunchCooldownSec = 60;
        public string Language = "tc";

        /// <summary>
        /// Keeps the relaunch delay within 5 to 120 seconds: 3 becomes 5, 200 becomes 120, and 15
        /// stays 15.
        /// </summary>
        public static int ClampAutoRelaunchDelay(int sec)
        {
            if (sec < 5) return 5;
            if (sec > 120) return 120;
            return sec;
        }

        /// <summary>
        /// Only a lower bound of 30 seconds applies: 10 becomes 30, and any larger value passes
        /// unchanged.
        /// </summary>
        public static int ClampAutoRelaunchCooldown(int sec)
        {
            return sec < 30 ? 30 : sec;
        }

        public static Cfg Load(string path, string defaultInstall)
        {
            // InstallDir takes the caller's default first, so a file without installDir keeps it.
            var c = new Cfg { InstallDir = defaultInstall };
            // Any exception while reading or parsing is swallowed; the returned settings keep
            // whatever was assigned before the throw, with defaults for the rest.
            try
            {
                if (File.Exists(path))
                {
                    var o = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(path, Encoding.UTF8)));
                    if (o != null)
                    {
                        // For baseUrl, gateHost and the four web URLs, an empty string in the file
                        // is ignored and the default kept, whereas installDir, gameExeDir, hotkey
                        // and theme accept an empty value as given.
                        var bu = JsonMini.Str(o, "baseUrl", c.BaseUrl);
                        if (!string.IsNullOrEmpty(bu)) c.BaseUrl = bu;
                        c.InstallDir = JsonMini.Str(o, "installDir", c.InstallDir);
                        var gh = JsonMini.Str(o, "gateHost", c.GateHost);
                        if (!string.IsNullOrEmpty(gh)) c.GateHost = gh;
                        c.GatePort = JsonMini.Int(o, "gatePort", c.GatePort);
                        c.GameExeDir = JsonMini.Str(o, "gameExeDir", c.GameExeDir);
                        // A missing key means true; otherwise only a value that reads as "0" turns
                        // it off.
                        c.MiniTopMost = !o.ContainsKey("miniTopMost") ||
                            JsonMini.Str(o, "miniTopMost", "1") != "0";
                        // These fall back to -1 rather than to the current field value.
                        c.MiniX = JsonMini.Int(o, "miniX", -1);
                        c.MiniY = JsonMini.Int(o, "miniY", -1);
                        c.Hotkey = JsonMini.Str(o, "hotkey", c.Hotkey);
                        c.Theme = JsonMini.Str(o, "theme", c.Theme);
                        var api = JsonMini.Str(o, "apiBaseUrl", c.ApiBaseUrl);
                        if (!string.IsNullOrEmpty(api)) c.ApiBaseUrl = api;
                        var wh = JsonMini.Str(o, "wheelUrl", c.WheelUrl);
                        if (!string.IsNullOrEmpty(wh)) c.WheelUrl = wh;
                        var su = JsonMini.Str(o, "signInUrl", c.SignInUrl);
                        if (!string.IsNullOrEmpty(su)) c.SignInUrl = su;
                        var tg = JsonMini.Str(o, "topupGiftUrl", c.TopupGiftUrl);
                        if (!string.IsNullOrEmpty(tg)) c.TopupGiftUrl = tg;
                        var tl = JsonMini.Str(o, "topupLayout", c.TopupLayout);
                        // Any non-empty value becomes "A" unless it is "B" after trimming, with
                        // case ignored: " b " gives "B" and "x" gives "A".
                        if (!string.IsNullOrEmpty(tl))
                            c.TopupLayout = string.Equals(tl.Trim(), "B", StringComparison.OrdinalIgnoreCase) ? "B" : "A";
                        c.AutoRelaunch = JsonMini.Bool(o, "autoRelaunch", c.AutoRelaunch);
                        c.AutoRelaunchDelaySec = ClampAutoRelaunchDelay(
                            JsonMini.Int(o, "autoRelaunchDelaySec", c.AutoRelaunchDelaySec));
                        c.AutoRelaunchCloseDead = JsonMini.Bool(o, "autoRelaunchCloseDead", c.AutoRelaunchCloseDead);
                        c.AutoRelaunchCooldownSec = ClampAutoRelaunchCooldown(
                            JsonMini.Int(o, "autoRelaunchCooldownSec", c.AutoRelaunchCooldownSec));
                        c.Language = L10n.Normalize(JsonMini.Str(o, "language", c.Language));
                    }
                }
                else
                {
                    // Only when there is no settings file: an executable whose name passes
                    // IsEnExeName starts with language "en" and gate port 1976 instead of 1978.
                    if (IsEnExeName(ExeFileName()))
                    {
                        c.Language = "en";
                        c.GatePort = 1976;
                    }
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Matches "_EN" anywhere in the name without its extension, ignoring case, so
        /// "Launcher_EN.exe" and "Game_en2.exe" both match; null or empty gives false.
        /// </summary>
        public static bool IsEnExeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var stem = Path.GetFileNameWithoutExtension(name);
            return stem.IndexOf("_EN", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string ExeFileName()
        {
            // A failure to get the path yields an empty name, which IsEnExeName treats as false.
            try { return Path.GetFileName(SelfUpdate.CurrentExePath()); }
            catch { return ""; }
        }

        /// <summary>
        /// Unlike Load, this catches no exceptions, so a write failure reaches the caller. Blank
        /// URLs are saved as their defaults, and out-of-range relaunch times as their clamped
        /// values.
        /// </summary>
        public void Save(string path)
        {
            var o = new Dictionary<string, object>();
            o["baseUrl"] = BaseUrl;
            o["installDir"] = InstallDir;
            o["gateHost"] = GateHost;
            o["gatePort"] = GatePort;
            o["gameExeDir"] = GameExeDir;
            // Stored as 1 or 0; Load treats only "0" as off.
            o["miniTopMost"] = MiniTopMost ? 1 : 0;
            o["miniX"] = MiniX;
            o["miniY"] = MiniY;
            o["hotkey"] = Hotkey;
            o["theme"] = Theme;
            o["apiBaseUrl"] = ResolveApiBaseUrl();
            o["wheelUrl"] = ResolveWheelUrl();
            o["signInUrl"] = ResolveSignInUrl();
            o["topupGiftUrl"] = ResolveTopupGiftUrl();
            o["topupLayout"] = string.Equals(TopupLayout, "B", StringComparison.OrdinalIgnoreCase) ? "B" : "A";
            o["autoRelaunch"] = AutoRelaunch;
            o["autoRelaunchDelaySec"] = ClampAutoRelaunchDelay(AutoRelaunchDelaySec);
            o["autoRelaunchCloseDead"] = AutoRelaunchCloseDead;
            o["autoRelaunchCooldownSec"] = ClampAutoRelaunchCooldown(AutoRelaunchCooldownSec);
            o["language"] = L10n.Normalize(Language);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, JsonMini.Write(o), new UTF8Encoding(false));
        }

        /// <summary>
        /// A non-empty GameExeDir wins; otherwise the result is the "system" subfolder of
        /// InstallDir.
        /// </summary>
        public string ResolveGameDir()
        {
            if (GameExeDir.Length > 0) return GameExeDir;
            return Path.Combine(InstallDir, "system");
        }

        public string ResolveApiBaseUrl()
        {
            // Trims whitespace and trailing slashes before looking for the port suffix, so a value
            // ending in ":8443/" first loses the slash and then the five characters ":8443".
            var a = (ApiBaseUrl ?? "").Trim().TrimEnd('/');
            if (a.Length == 0) return "https://game-portal.example";
            if (a.EndsWith(":8443", StringComparison.OrdinalIgnoreCase))
                a = a.Substring(0, a.Length - 5);
            // Checked again because stripping the suffix can leave nothing, as with an input of
            // just ":8443".
            return a.Length == 0 ? "https://game-portal.example" : a;
        }

        public string ResolveWheelUrl()
        {
            // Null, empty or whitespace-only values fall back to the default; otherwise the
            // trimmed value is used. The next two methods work the same way.
            var w = (WheelUrl ?? "").Trim();
            return w.Length > 0 ? w : "https://game-portal.example/wheel.html";
        }

        public string ResolveSignInUrl()
        {
            var u = (SignInUrl ?? "").Trim();
            return u.Length > 0 ? u : "https://game-portal.example/sign.html";
        }

        public string ResolveTopupGiftUrl()
        {
            var u = (TopupGiftUrl ?? "").Trim();
            return u.Length > 0 ? u : "https://game-portal.example/topup-gift.html";
        }
    }
}
