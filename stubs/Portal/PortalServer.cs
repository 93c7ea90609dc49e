// Stand-in for the game portal, used to run and test the launcher: serves a folder over HTTP
// (patch files with Range support, web pages) and the VIP API that VipBotClient calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using IxdeVio;

namespace IxdeVio.Stubs
{
    public sealed class PortalServer : IDisposable
    {
        readonly string root;
        readonly VipStore vip;
        HttpListener listener;
        readonly int port;

        public PortalServer(string root, int port)
        {
            this.root = Path.GetFullPath(root);
            this.port = port;
            vip = new VipStore(Path.Combine(this.root, "vip_data.json"));
        }

        public string BaseUrl { get { return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture); } }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Thread t = new Thread(AcceptLoop);
            t.IsBackground = true;
            t.Name = "portal-accept";
            t.Start();
        }

        public void Dispose()
        {
            HttpListener l = listener;
            listener = null;
            if (l != null) { try { l.Close(); } catch (Exception) { } }
        }

        /// <summary>Makes a character VIP (one year) or not. Tests only; there is no HTTP way to do it.</summary>
        public void SetVip(int charId, bool isVip) { vip.SetVip(charId, isVip); }

        void AcceptLoop()
        {
            for (;;)
            {
                HttpListener l = listener;
                if (l == null) return;
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { if (listener == null) return; continue; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            // One request per connection: Mono's client may reuse a kept-alive connection just as
            // the listener drops it, and then the request fails.
            resp.KeepAlive = false;
            try
            {
                string raw = ctx.Request.RawUrl ?? "/";
                int q = raw.IndexOf('?');
                string path = Uri.UnescapeDataString(q >= 0 ? raw.Substring(0, q) : raw);
                string query = q >= 0 ? raw.Substring(q + 1) : "";
                if (path.StartsWith("/api/", StringComparison.Ordinal)) Api(ctx, path, query);
                else Static(ctx, path);
            }
            catch (Exception e)
            {
                try { SendJson(resp, 500, Error("server_error", e.Message)); } catch (Exception) { }
            }
            finally
            {
                try { resp.Close(); } catch (Exception) { }
            }
        }

        // ---------------- static files ----------------
        void Static(HttpListenerContext ctx, string path)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            if (req.HttpMethod != "GET") { SendText(resp, 405, "method not allowed"); return; }
            string file = MapPath(path);
            // The account data (with passwords) is read by the server, never served.
            if (file != null && string.Equals(Path.GetFileName(file), "vip_data.json", StringComparison.OrdinalIgnoreCase)) file = null;
            if (file == null || !File.Exists(file)) { SendText(resp, 404, "not found"); return; }

            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long size = fs.Length;
                long start = 0, end = size - 1;
                bool partial = false;
                string range = req.Headers["Range"];
                if (range != null && ParseRange(range, out start))
                {
                    if (start >= size)
                    {
                        resp.AddHeader("Content-Range", "bytes */" + size.ToString(CultureInfo.InvariantCulture));
                        SendText(resp, 416, "range not satisfiable");
                        return;
                    }
                    partial = true;
                }

                long len = end - start + 1;
                resp.StatusCode = partial ? 206 : 200;
                resp.ContentType = ContentType(file);
                resp.AddHeader("Accept-Ranges", "bytes");
                if (partial)
                    resp.AddHeader("Content-Range", "bytes " + start.ToString(CultureInfo.InvariantCulture) + "-" +
                        end.ToString(CultureInfo.InvariantCulture) + "/" + size.ToString(CultureInfo.InvariantCulture));
                resp.ContentLength64 = len;
                fs.Seek(start, SeekOrigin.Begin);
                byte[] buf = new byte[64 * 1024];
                Stream o = resp.OutputStream;
                while (len > 0)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, len));
                    if (n <= 0) break;
                    o.Write(buf, 0, n);
                    len -= n;
                }
            }
        }

        /// <summary>The file under root for a URL path, or null when it would leave root.</summary>
        string MapPath(string path)
        {
            string rel = path.TrimStart('/');
            if (rel.Length == 0) return null;
            foreach (string seg in rel.Split('/', '\\'))
                if (seg == "..") return null;
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>
        /// Reads "bytes=N-", the only form Engine sends (to resume). False (serve the whole file) for
        /// anything else. A start at or past the size is returned for a 416.
        /// </summary>
        static bool ParseRange(string h, out long start)
        {
            start = 0;
            h = h.Trim();
            if (!h.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
            string spec = h.Substring(6).Trim();
            if (!spec.EndsWith("-", StringComparison.Ordinal)) return false;
            return long.TryParse(spec.Substring(0, spec.Length - 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out start);
        }

        static string ContentType(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".json") return "application/json; charset=utf-8";
            if (ext == ".html" || ext == ".htm") return "text/html; charset=utf-8";
            if (ext == ".zip") return "application/zip";
            return "application/octet-stream";
        }

        // ---------------- VIP API ----------------
        void Api(HttpListenerContext ctx, string path, string query)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            string method = req.HttpMethod;
            Dictionary<string, object> body = null;
            if (method == "POST")
            {
                string text;
                using (StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8)) text = sr.ReadToEnd();
                body = JsonMini.AsObj(JsonMini.Parse(text.Length == 0 ? "{}" : text));
                if (body == null) { SendJson(resp, 400, Error("bad_request", "body must be a JSON object")); return; }
            }

            if (path == "/api/login")
            {
                if (method != "POST") { SendJson(resp, 405, Error("bad_method", "POST only")); return; }
                string user = JsonMini.Str(body, "user", "");
                string pass = JsonMini.Str(body, "pass", "");
                if (!vip.CheckPassword(user, pass)) { SendJson(resp, 401, Error("bad_credentials", "Wrong account or password")); return; }
                SendJson(resp, 200, TokenReply(user));
                return;
            }

            bool known = path == "/api/token_refresh" || path == "/api/vipbot/state" || path == "/api/vipbot/config" || path == "/api/vipbot/hunt";
            if (!known) { SendJson(resp, 404, Error("not_found", "no such API: " + path)); return; }
            bool wantGet = path == "/api/vipbot/state";
            if (method != (wantGet ? "GET" : "POST")) { SendJson(resp, 405, Error("bad_method", (wantGet ? "GET" : "POST") + " only")); return; }

            string auth = req.Headers["Authorization"] ?? "";
            string who = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? vip.CheckToken(auth.Substring(7).Trim()) : null;
            // The client drops its token and signs in again on code E_TOKEN (InGameVipForm).
            if (who == null) { SendJson(resp, 401, Error("E_TOKEN", "Sign-in expired or invalid token; please sign in again")); return; }

            if (path == "/api/token_refresh") { SendJson(resp, 200, TokenReply(who)); return; }

            int charId = path == "/api/vipbot/state" ? QueryInt(query, "char_id") : (int)JsonMini.Num(body, "char_id", 0);
            VipChar ch = null;
            if (charId > 0 || path != "/api/vipbot/state")
            {
                ch = vip.FindChar(charId);
                if (ch == null) { SendJson(resp, 404, Error("char_not_found", "No such character: " + charId.ToString(CultureInfo.InvariantCulture))); return; }
                if (ch.Owner != who) { SendJson(resp, 403, Error("forbidden", "That character belongs to another account")); return; }
            }

            if (path == "/api/vipbot/state") { SendJson(resp, 200, vip.State(who, charId)); return; }
            if (path == "/api/vipbot/config") { SendJson(resp, 200, vip.SaveConfig(ch, body)); return; }

            string code, message;
            bool start = JsonMini.Num(body, "autohunt", 0) == 1;
            Dictionary<string, object> r = vip.Hunt(ch, start, JsonMini.Str(body, "origin", ""), out code, out message);
            if (code != null)
            {
                // The refusal still carries the character's state, free_tier included.
                Dictionary<string, object> refused = Error(code, message);
                foreach (KeyValuePair<string, object> kv in r)
                    if (kv.Key != "ok") refused[kv.Key] = kv.Value;
                SendJson(resp, 403, refused);
                return;
            }
            SendJson(resp, 200, r);
        }

        Dictionary<string, object> TokenReply(string user)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["user"] = user;
            r["token"] = vip.IssueToken(user);
            r["expires_in"] = VipStore.TokenLifetimeSec;
            return r;
        }

        static int QueryInt(string query, string name)
        {
            foreach (string kv in query.Split('&'))
            {
                int eq = kv.IndexOf('=');
                if (eq <= 0 || Uri.UnescapeDataString(kv.Substring(0, eq)) != name) continue;
                int n;
                if (int.TryParse(Uri.UnescapeDataString(kv.Substring(eq + 1)), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            }
            return 0;
        }

        static Dictionary<string, object> Error(string code, string message)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = false;
            r["code"] = code;
            r["message"] = message;
            return r;
        }

        static void SendJson(HttpListenerResponse resp, int status, Dictionary<string, object> o)
        {
            Send(resp, status, "application/json; charset=utf-8", JsonMini.Write(o));
        }

        static void SendText(HttpListenerResponse resp, int status, string text)
        {
            Send(resp, status, "text/plain; charset=utf-8", text + "\n");
        }

        static void Send(HttpListenerResponse resp, int status, string type, string text)
        {
            byte[] b = new UTF8Encoding(false).GetBytes(text);
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
        }
    }
}
