/*
 * A small recursive-descent JSON reader and writer over plain .NET collections. Parse walks the
 * text with one index passed by ref through ParseValue, ParseString, Word, Expect and SkipWs; a
 * FormatException from any of them makes Parse return null. The typed getters read parsed
 * dictionaries through Get and fall back to the caller's default. Write recurses through
 * WriteValue and WriteString and picks a JSON form from each value's runtime type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IxdeVio
{
    /// <summary>
    /// Minimal JSON reader and writer. Parse gives Dictionary&lt;string, object&gt; for objects,
    /// List&lt;object&gt; for arrays, string, double for every number, bool and null. The typed
    /// getters take a possibly null object and return the default when the key is missing or
    /// holds another type. Text that is not JSON parses to null.
    /// </summary>
    public static class JsonMini
    {
        public static object Parse(string json)
        {
            // Null input is treated as empty text, which fails with "unexpected end" and so parses
            // to null.
            json = json ?? "";
            int i = 0;
            try
            {
                object v = ParseValue(json, ref i);
                SkipWs(json, ref i);
                // Only one value is allowed: "1 2" parses to null, while trailing whitespace is
                // accepted.
                if (i != json.Length) throw new FormatException("json: trailing text at " + i);
                return v;
            }
            catch (FormatException) { return null; }
        }

        public static Dictionary<string, object> AsObj(object o) { return o as Dictionary<string, object>; }
        public static List<object> AsList(object o) { return o as List<object>; }

        public static object Get(Dictionary<string, object> d, string k)
        {
            object v;
            // A null dictionary, a null key, a missing key and a JSON null all give null, so the
            // getters cannot tell them apart.
            return d != null && k != null && d.TryGetValue(k, out v) ? v : null;
        }

        /// <summary>Strings as they are; numbers and bools as their JSON text.</summary>
        public static string Str(Dictionary<string, object> d, string k, string def)
        {
            object v = Get(d, k);
            if (v is string) return (string)v;
            // Numbers and bools are rendered through Write: 5 gives "5", 2.5 gives "2.5" and true
            // gives "true".
            if (v is double || v is bool) return Write(v);
            return def;
        }

        public static int Int(Dictionary<string, object> d, string k, int def)
        {
            object v = Get(d, k);
            if (!(v is double)) return def;
            double n = (double)v;
            // NaN and values outside the int range give the default; others are truncated toward
            // zero, so 3.9 gives 3 and -3.9 gives -3.
            if (double.IsNaN(n) || n < int.MinValue || n > int.MaxValue) return def;
            return (int)n;
        }

        public static long Num(Dictionary<string, object> d, string k, long def)
        {
            object v = Get(d, k);
            if (!(v is double)) return def;
            double n = (double)v;
            if (double.IsNaN(n) || n < long.MinValue || n > long.MaxValue) return def;
            return (long)n;
        }

        /// <summary>A bool as it is; a number is true when non-zero.</summary>
        public static bool Bool(Dictionary<string, object> d, string k, bool def)
        {
            object v = Get(d, k);
            if (v is bool) return (bool)v;
            // Zero is false and any other number true; a string such as "true" gives the default.
            if (v is double) return (double)v != 0;
            return def;
        }

        public static string Write(object o)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, o);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string) { WriteString(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            // Whole numbers below 1e15 are written without a decimal point (3.0 gives 3); others
            // use round-trip form (0.1 gives 0.1, 1e20 gives 1E+20). NaN and infinity become null.
            if (o is double || o is float)
            {
                double n = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                if (double.IsNaN(n) || double.IsInfinity(n)) { sb.Append("null"); return; }
                if (n == Math.Floor(n) && Math.Abs(n) < 1e15) sb.Append(((long)n).ToString(CultureInfo.InvariantCulture));
                else sb.Append(n.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Other primitives such as int and long, and decimal, are written with invariant
            // formatting; bool was handled above.
            if (o is IConvertible && o.GetType().IsPrimitive || o is decimal)
            {
                sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries are checked before IEnumerable because a dictionary is also enumerable;
            // keys are turned into strings and written in the dictionary's own order.
            IDictionary map = o as IDictionary;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    WriteValue(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            // Strings are IEnumerable too, but they are written quoted by the earlier check.
            IEnumerable list = o as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, x);
                }
                sb.Append(']');
                return;
            }
            // Any other object is written as its ToString text in quotes.
            WriteString(sb, o.ToString());
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// U+FEFF counts as whitespace, so a byte order mark left at the start of the text does not
        /// break parsing.
        /// </summary>
        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\uFEFF')) i++;
        }

        static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException("json: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++;
                SkipWs(s, ref i);
                // Empty objects and arrays are handled before the loop, since the loop expects a
                // key or a value first.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                for (;;)
                {
                    SkipWs(s, ref i);
                    // Keys must be quoted; a trailing comma before } also fails here, because a
                    // key is expected after every comma.
                    if (i >= s.Length || s[i] != '"') throw new FormatException("json: key expected at " + i);
                    string key = ParseString(s, ref i);
                    SkipWs(s, ref i);
                    Expect(s, ref i, ':');
                    // With duplicate keys the later value replaces the earlier one.
                    d[key] = ParseValue(s, ref i);
                    SkipWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                List<object> l = new List<object>();
                i++;
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                for (;;)
                {
                    l.Add(ParseValue(s, ref i));
                    SkipWs(s, ref i);
                    // A trailing comma before ] fails in the next ParseValue, because ] is not a
                    // valid value.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return ParseString(s, ref i);
            // Literals match by prefix, so "trueX" reads true and then fails on the leftover text.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // The number is the longest run of +, -, digits, dot, e and E, checked by
            // double.TryParse: "+5" and "01" are accepted, while "1-2" and an empty run throw "bad
            // value".
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double n;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                throw new FormatException("json: bad value at " + start);
            return n;
        }

        static bool Word(string s, ref int i, string w)
        {
            // Near the end of the text the ordinal compare sees fewer characters than the word, so
            // it fails rather than reading past the end.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("json: '" + c + "' expected at " + i);
            i++;
        }

        static string ParseString(string s, ref int i)
        {
            // The caller has already checked that s[i] is the opening quote.
            i++; // opening quote
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character ends the loop and reports an unterminated
                // string.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("json: bad escape");
                        // Exactly four hex digits make one UTF-16 unit, so a surrogate pair
                        // arrives as two escapes appended one after the other.
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Unknown escapes keep the character itself: \" gives ", \\ gives \, \/ gives
                    // / and \x gives x.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("json: unterminated string");
        }
    }
}
