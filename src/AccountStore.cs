/*
 * Reads and writes a list of game accounts as JSON through JsonMini, and protects passwords with
 * Windows DPAPI for the current user. The constructor parses the file into Items once. Callers
 * then change Items directly and call Save, which writes the whole list back, so the file holds
 * what Items held at the last Save. Protect and Unprotect are static helpers that produce and read
 * the PwB64 form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxdeVio
{
    /// <summary>
    /// Saved game accounts (accounts.json beside the launcher). Passwords are kept only in the
    /// form Protect gives: DPAPI for the current user, base64 encoded. A missing or unreadable
    /// file loads as an empty list.
    /// </summary>
    public sealed class AccountStore
    {
        public sealed class Account
        {
            public string User = "";
            /// <summary>Password protected with <see cref="Protect"/>; empty when none is saved.</summary>
            public string PwB64 = "";
            public string PreferredChar = "";
            /// <summary>
            /// Only string entries of the file's "chars" array are loaded; other JSON values in it
            /// are dropped.
            /// </summary>
            public List<string> Chars = new List<string>();
        }

        public readonly string FilePath;
        public List<Account> Items = new List<Account>();

        public AccountStore(string path)
        {
            FilePath = path;
            // Any exception while reading or parsing clears the partly built list, so a broken
            // file never leaves a half-loaded Items.
            try
            {
                if (!File.Exists(path)) return;
                var root = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(path, Encoding.UTF8)));
                // A root that is not an object, or an "accounts" value that is not an array,
                // leaves Items empty.
                var list = JsonMini.AsList(root != null && root.ContainsKey("accounts") ? root["accounts"] : null);
                if (list == null) return;
                foreach (object o in list)
                {
                    var d = JsonMini.AsObj(o);
                    if (d == null) continue;
                    var a = new Account();
                    a.User = JsonMini.Str(d, "user", "");
                    // Str also turns a numeric or boolean "pw" into its JSON text, so such a value
                    // is kept as a string instead of being lost.
                    a.PwB64 = JsonMini.Str(d, "pw", "");
                    a.PreferredChar = JsonMini.Str(d, "preferredChar", "");
                    var chars = JsonMini.AsList(d.ContainsKey("chars") ? d["chars"] : null);
                    if (chars != null)
                        foreach (object c in chars) if (c is string) a.Chars.Add((string)c);
                    // Entries with a missing or empty user are skipped, so every loaded account
                    // has a name.
                    if (a.User.Length > 0) Items.Add(a);
                }
            }
            catch (Exception) { Items.Clear(); }
        }

        public void Save()
        {
            var list = new List<object>();
            foreach (Account a in Items)
            {
                var d = new Dictionary<string, object>();
                d["user"] = a.User ?? "";
                d["pw"] = a.PwB64 ?? "";
                d["preferredChar"] = a.PreferredChar ?? "";
                // A copy of Chars is written, so the saved list does not share the account's list.
                d["chars"] = new List<string>(a.Chars);
                list.Add(d);
            }
            var root = new Dictionary<string, object>();
            root["accounts"] = list;
            // The whole file is overwritten as UTF-8 without a byte order mark; write errors
            // propagate to the caller.
            File.WriteAllText(FilePath, JsonMini.Write(root), new UTF8Encoding(false));
        }

        public static string Protect(string plain)
        {
            // CurrentUser scope means only the same Windows user can unprotect the result; a null
            // password is protected as an empty string.
            byte[] raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(raw);
        }

        public static string Unprotect(string b64)
        {
            // Throws when the text is not valid base64 or cannot be unprotected for this user, so
            // callers must be ready for failure.
            byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(b64 ?? ""), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
    }
}
