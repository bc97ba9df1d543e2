using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ImmersiveMusic.Core
{
    /// <summary>
    /// A small JSON reader and writer. Objects come back as Dictionary&lt;string, object&gt;, arrays
    /// as List&lt;object&gt;; numbers as long when they are whole, else double. Every reader takes
    /// null or a non-object and gives null or the default.
    /// </summary>
    public static class Json
    {
        public static object Parse(string s)
        {
            if (s == null) return null;
            int i = 0;
            return Value(s, ref i);
        }

        public static object Get(object o, string key)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Walks "a.b.c" through nested objects.
        /// </summary>
        public static object Path(object o, string path)
        {
            foreach (string k in path.Split('.')) { o = Get(o, k); if (o == null) return null; }
            return o;
        }

        public static List<object> Arr(object o, string key) { return Get(o, key) as List<object>; }

        /// <summary>
        /// Numbers give their exact text, so a long id reads the same through Str and Long.
        /// </summary>
        public static string Str(object o, string key)
        {
            object v = Get(o, key);
            if (v == null) return null;
            if (v is string s) return s;
            if (v is bool b) return b ? "true" : "false";
            if (v is long l) return l.ToString(CultureInfo.InvariantCulture);
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            return null;
        }

        public static long Long(object o, string key, long def)
        {
            object v = Get(o, key);
            if (v is long l) return l;
            if (v is double d) return (long)d;
            if (v is bool b) return b ? 1 : 0;
            long r;
            if (v is string s && Int64.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return r;
            double f;
            if (v is string t && Double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return (long)f;
            return def;
        }

        public static string Write(Dictionary<string, object> o)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, o);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null) sb.Append("null");
            else if (v is string s) Quote(sb, s);
            else if (v is bool b) sb.Append(b ? "true" : "false");
            else if (v is double d) sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
            else if (v is float f) sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
            else if (v is IDictionary<string, object> d2)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in d2)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, kv.Key); sb.Append(':'); WriteValue(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (v is System.Collections.IEnumerable e)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in e) { if (!first) sb.Append(','); first = false; WriteValue(sb, x); }
                sb.Append(']');
            }
            else sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static void Quote(StringBuilder sb, string s)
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
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static void Skip(string s, ref int i) { while (i < s.Length && Char.IsWhiteSpace(s[i])) i++; }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("json: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    string k = String(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("json: ':' expected at " + i);
                    i++;
                    d[k] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw new FormatException("json: ',' or '}' expected at " + i);
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    throw new FormatException("json: ',' or ']' expected at " + i);
                }
            }
            if (c == '"') return String(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == start) throw new FormatException("json: unexpected '" + c + "' at " + i);
            string num = s.Substring(start, i - start);
            long l;
            if (Int64.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return Double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string String(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("json: string expected at " + i);
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("json: unterminated string");
        }
    }
}
