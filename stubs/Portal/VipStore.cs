// Stand-in for the game portal, used to run and test the launcher: accounts, characters, tokens,
// VIP flags, helper configs and free-tier hunting time, all held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using IxdeVio;

namespace IxdeVio.Stubs
{
    internal sealed class VipChar
    {
        public int Id, Level;
        public string Name = "", Job = "", Map = "", Owner = "";
        public bool Online, Vip;
        public DateTime VipExp;
        public Dictionary<string, object> Config = VipStore.DefaultConfig();
        // Free tier: seconds hunted today, counted while autohunt is 1 and the char is not VIP.
        public double UsedSec;
        public DateTime Day = DateTime.UtcNow.Date;
        public DateTime Since = DateTime.UtcNow;
    }

    internal sealed class VipStore
    {
        static readonly byte[] Key = NewKey();
        readonly object sync = new object();
        readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, List<VipChar>> charsByUser = new Dictionary<string, List<VipChar>>(StringComparer.Ordinal);
        readonly Dictionary<int, VipChar> charsById = new Dictionary<int, VipChar>();
        public int FreeDailySec = 3600;
        public const int TokenLifetimeSec = 3600;

        static byte[] NewKey()
        {
            byte[] k = new byte[32];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(k);
            return k;
        }

        public static Dictionary<string, object> DefaultConfig()
        {
            Dictionary<string, object> c = new Dictionary<string, object>();
            c["radius"] = 1000;
            c["skills_mode"] = "auto";
            c["skills"] = new List<object>();
            c["normal_id"] = 0;
            c["loot_mode"] = "all";
            c["loot_cats"] = new List<object> { "gem", "coin", "seal", "equip", "quest" };
            c["loot_ids"] = new List<object>();
            c["hp_pct"] = 60;
            c["sp_pct"] = 20;
            c["hp_item_id"] = 0;
            c["sp_item_id"] = 0;
            c["fairy_food_id"] = 0;
            c["fairy_food_pct"] = 50;
            c["fairy_fruit_id"] = 0;
            c["fairy_fruit_auto"] = 0;
            c["autohunt"] = 0.0;
            c["origin"] = "";
            return c;
        }

        /// <summary>Reads vip_data.json, which the layout writes before the server starts.</summary>
        public VipStore(string dataPath) { Load(dataPath); }

        void Load(string path)
        {
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(path, Encoding.UTF8)));
            if (o == null) throw new FormatException(path + ": not a json object");
            FreeDailySec = (int)JsonMini.Num(o, "free_tier_daily_sec", 3600);
            List<object> accs = JsonMini.AsList(JsonMini.Get(o, "accounts")) ?? new List<object>();
            foreach (object ao in accs)
            {
                Dictionary<string, object> a = JsonMini.AsObj(ao);
                string user = JsonMini.Str(a, "user", "");
                if (user.Length == 0) continue;
                passwords[user] = JsonMini.Str(a, "pass", "");
                List<VipChar> list = new List<VipChar>();
                charsByUser[user] = list;
                foreach (object co in JsonMini.AsList(JsonMini.Get(a, "chars")) ?? new List<object>())
                {
                    Dictionary<string, object> c = JsonMini.AsObj(co);
                    VipChar ch = new VipChar();
                    ch.Id = (int)JsonMini.Num(c, "char_id", 0);
                    if (ch.Id <= 0) continue;
                    ch.Owner = user;
                    ch.Name = JsonMini.Str(c, "name", "");
                    ch.Level = (int)JsonMini.Num(c, "level", 1);
                    ch.Job = JsonMini.Str(c, "job", "");
                    ch.Map = JsonMini.Str(c, "map", "");
                    ch.Online = JsonMini.Bool(c, "online", false);
                    list.Add(ch);
                    charsById[ch.Id] = ch;
                }
            }
        }

        public bool CheckPassword(string user, string pass)
        {
            string want;
            lock (sync) return user != null && pass != null && passwords.TryGetValue(user, out want) && want == pass;
        }

        // ---------------- tokens ----------------
        static string B64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        static string Sign(string part)
        {
            using (HMACSHA256 h = new HMACSHA256(Key)) return B64Url(h.ComputeHash(Encoding.ASCII.GetBytes(part)));
        }

        public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        public string IssueToken(string user)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["u"] = user;
            p["e"] = Now() + TokenLifetimeSec;
            // A nonce, so a refresh within the same second still gives a different token.
            byte[] n = new byte[6];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(n);
            p["n"] = B64Url(n);
            string part = B64Url(Encoding.UTF8.GetBytes(JsonMini.Write(p)));
            return part + "." + Sign(part);
        }

        /// <summary>The token's user, or null when the signature, expiry or user is wrong.</summary>
        public string CheckToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            int dot = token.IndexOf('.');
            if (dot <= 0 || dot != token.LastIndexOf('.')) return null;
            string part = token.Substring(0, dot);
            if (Sign(part) != token.Substring(dot + 1)) return null;
            try
            {
                Dictionary<string, object> p = JsonMini.AsObj(JsonMini.Parse(Encoding.UTF8.GetString(FromB64Url(part))));
                string user = JsonMini.Str(p, "u", "");
                if (JsonMini.Num(p, "e", 0) <= Now()) return null;
                lock (sync) return passwords.ContainsKey(user) ? user : null;
            }
            catch (Exception) { return null; }
        }

        // ---------------- characters ----------------
        public VipChar FindChar(int id)
        {
            VipChar c;
            lock (sync) return charsById.TryGetValue(id, out c) ? c : null;
        }

        public void SetVip(int charId, bool isVip)
        {
            lock (sync)
            {
                VipChar c;
                if (!charsById.TryGetValue(charId, out c)) throw new ArgumentException("no character " + charId);
                Settle(c);
                c.Vip = isVip;
                c.VipExp = isVip ? DateTime.UtcNow.AddYears(1) : DateTime.MinValue;
            }
        }

        /// <summary>Brings the character's free-tier count up to now; hunting stops when it runs out.</summary>
        void Settle(VipChar c)
        {
            DateTime now = DateTime.UtcNow;
            if (c.Day != now.Date)
            {
                c.Day = now.Date;
                c.UsedSec = 0;
                if (c.Since < c.Day) c.Since = c.Day;
            }
            double elapsed = Math.Max(0, (now - c.Since).TotalSeconds);
            c.Since = now;
            if (JsonMini.Num(c.Config, "autohunt", 0) == 1 && !c.Vip)
            {
                c.UsedSec += elapsed;
                if (c.UsedSec >= FreeDailySec)
                {
                    c.UsedSec = FreeDailySec;
                    c.Config["autohunt"] = 0.0;
                }
            }
        }

        int RemainingSec(VipChar c)
        {
            return Math.Max(0, FreeDailySec - (int)Math.Floor(c.UsedSec));
        }

        Dictionary<string, object> FreeTier(VipChar c)
        {
            Dictionary<string, object> f = new Dictionary<string, object>();
            int used = c == null ? 0 : (int)Math.Floor(c.UsedSec);
            f["enabled"] = FreeDailySec > 0;
            f["daily_limit_sec"] = FreeDailySec;
            f["used_sec"] = Math.Min(used, FreeDailySec);
            f["remaining_sec"] = Math.Max(0, FreeDailySec - used);
            f["reset_at"] = DateTime.UtcNow.Date.AddDays(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return f;
        }

        Dictionary<string, object> CharJson(VipChar c)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["char_id"] = c.Id;
            d["name"] = c.Name;
            d["level"] = c.Level;
            d["job"] = c.Job;
            d["map"] = c.Map;
            d["online"] = c.Online;
            d["is_vip"] = c.Vip;
            d["vip_exp"] = c.Vip ? c.VipExp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";
            d["vip_exp_display"] = c.Vip ? c.VipExp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            d["config"] = new Dictionary<string, object>(c.Config);
            d["free_tier"] = FreeTier(c);
            return d;
        }

        /// <summary>
        /// State for the user: every character, or only charId when it is given. The top-level
        /// free_tier is that character's, or with no charId the one with the least time left.
        /// </summary>
        public Dictionary<string, object> State(string user, int charId)
        {
            lock (sync)
            {
                List<object> chars = new List<object>();
                VipChar least = null;
                List<VipChar> mine;
                if (!charsByUser.TryGetValue(user, out mine)) mine = new List<VipChar>();
                foreach (VipChar c in mine)
                {
                    if (charId > 0 && c.Id != charId) continue;
                    Settle(c);
                    chars.Add(CharJson(c));
                    if (least == null || c.UsedSec > least.UsedSec) least = c;
                }
                Dictionary<string, object> r = new Dictionary<string, object>();
                r["ok"] = true;
                r["user"] = user;
                r["free_tier"] = FreeTier(least);
                r["chars"] = chars;
                return r;
            }
        }

        /// <summary>State for one character plus is_vip, vip_exp, vip_exp_display and config at the top.</summary>
        Dictionary<string, object> OneChar(VipChar c)
        {
            Dictionary<string, object> r = State(c.Owner, c.Id);
            Dictionary<string, object> cj = (Dictionary<string, object>)((List<object>)r["chars"])[0];
            r["char_id"] = c.Id;
            r["is_vip"] = cj["is_vip"];
            r["vip_exp"] = cj["vip_exp"];
            r["vip_exp_display"] = cj["vip_exp_display"];
            r["config"] = cj["config"];
            return r;
        }

        public Dictionary<string, object> SaveConfig(VipChar c, Dictionary<string, object> body)
        {
            lock (sync)
            {
                Settle(c);
                foreach (KeyValuePair<string, object> kv in body)
                {
                    // Hunting is switched only through /api/vipbot/hunt, which keeps the free-tier count.
                    if (kv.Key == "char_id" || kv.Key == "autohunt" || kv.Key == "origin") continue;
                    c.Config[kv.Key] = kv.Value;
                }
                return OneChar(c);
            }
        }

        /// <summary>Starts or stops hunting; null error means done, else the refusal's code and message.</summary>
        public Dictionary<string, object> Hunt(VipChar c, bool start, string origin, out string code, out string message)
        {
            lock (sync)
            {
                code = null; message = null;
                Settle(c);
                if (start && !c.Vip && FreeDailySec <= 0)
                {
                    code = "vip_required";
                    message = "Auto-hunt needs VIP for this character";
                }
                else if (start && !c.Vip && RemainingSec(c) <= 0)
                {
                    code = "free_tier_exhausted";
                    message = "Free auto-hunt time for today is used up; VIP removes the limit";
                }
                else
                {
                    c.Config["autohunt"] = start ? 1.0 : 0.0;
                    c.Config["origin"] = origin ?? "";
                }
                return OneChar(c);
            }
        }
    }
}
