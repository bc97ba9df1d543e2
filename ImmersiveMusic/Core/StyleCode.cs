using System;
using System.Collections.Generic;
using System.Text;

namespace ImmersiveMusic.Core
{
    // Sharing a style is sending a string. The code is plain text: people post it, paste it in
    // chat, put it in a QQ note. Nothing depends on where it came from. Every setting keeps the
    // name the settings file already uses, so a new setting changes one list and every code
    // already out there still reads, and so does every mod version that does not know the name.
    public static class StyleCode
    {
        /// <summary>
        /// TryParse finds this anywhere in pasted text, in any letter case.
        /// </summary>
        public const string Prefix = "IMStyle:";
        public const int MaxName = 24;
        /// <summary>
        /// A code is read up to 4000 characters after the prefix, and the whole paste only up to
        /// four times that.
        /// </summary>
        public const int MaxLength = 4000;

        /// <summary>
        /// Written as v=2. A code without v reads as 1, and an unreadable v as 0.
        /// </summary>
        public const int Version = 2;
        private static readonly StyleProfile Defaults = new StyleProfile();

        // Only what the author changed goes in: a code points at a look, and the settings people
        // open already hold the fallbacks.
        public static string Body(StyleProfile p)
        {
            StringBuilder body = new StringBuilder();
            foreach (StyleField f in StyleFields.All) {
                string text = f.Text(p);
                // Compared as text, so a value that prints the same as the default is left out. An
                // all-default style writes an empty body.
                if (text == f.Text(Defaults)) continue;
                if (body.Length > 0) body.Append(';');
                body.Append(f.Key).Append('=').Append(text);
            }
            return body.ToString();
        }

        public static string Write(StyleProfile p)
        {
            string body = Body(p);
            // An untouched style named Night gives "IMStyle:Night|v=2".
            return Prefix + CleanName(p.Name) + "|v=" + Version + (body.Length > 0 ? ";" + body : "");
        }

        public static bool TryParse(string text, out StyleProfile profile, out string error)
        {
            List<string> unknown, bad;
            int version;
            return TryParse(text, out profile, out error, out unknown, out bad, out version);
        }

        // unknown: settings this mod has never heard of — saved, shared, or new.
        // bad: names it knows but a value it could not make sense of.
        public static bool TryParse(string text, out StyleProfile profile, out string error,
                                    out List<string> unknown, out List<string> bad, out int version)
        {
            profile = null;
            error = "";
            unknown = new List<string>();
            bad = new List<string>();
            version = 1;
            if (string.IsNullOrEmpty(text)) { error = "empty"; return false; }
            if (text.Length > StyleCode.MaxLength * 4) text = text.Substring(0, StyleCode.MaxLength * 4);
            int at = text.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
            if (at < 0) { error = "no code"; return false; }

            string body = text.Substring(at + Prefix.Length);
            // Only the rest of that line counts, so chat after the code is ignored.
            int lineEnd = body.IndexOfAny(new char[] { '\r', '\n' });
            if (lineEnd >= 0) body = body.Substring(0, lineEnd);
            if (body.Length > StyleCode.MaxLength) body = body.Substring(0, StyleCode.MaxLength);
            int bar = body.IndexOf('|');
            // Without '|', text holding '=' is all settings and the name falls back to 未命名. Text
            // without '=' is all name.
            string name = bar >= 0 ? body.Substring(0, bar) : (body.IndexOf('=') < 0 ? body : "");
            string packed = bar >= 0 ? body.Substring(bar + 1) : (body.IndexOf('=') >= 0 ? body : "");

            StyleProfile p = new StyleProfile();
            p.Name = StyleCode.CleanName(name);
            foreach (string pair in packed.Split(';')) {
                int eq = pair.IndexOf('=');
                // A piece without '=' or with nothing before it, such as the empty one ";;"
                // leaves, is skipped.
                if (eq <= 0) continue;
                string k = pair.Substring(0, eq).Trim();
                if (k.Equals("v", StringComparison.OrdinalIgnoreCase)) {
                    int.TryParse(pair.Substring(eq + 1).Trim(), out version);
                    continue;
                }
                StyleField field = StyleFields.Find(k);
                // Unknown names are reported and skipped rather than failing the code, so codes
                // from newer versions still load.
                if (field == null) { unknown.Add(k); continue; }
                object value;
                if (field.TryParse(pair.Substring(eq + 1), out value)) field.Set(p, value);
                else bad.Add(field.NameZh + "=" + pair.Substring(eq + 1).Trim());
            }
            profile = p;
            // Once the prefix is found this always succeeds, even with nothing usable after it.
            return true;
        }

        public static string CleanName(string s) { string n = CleanText(s, MaxName).TrimStart('@').Trim();
            return n.Length > 0 ? n : "未命名"; }

        public static string CleanText(string s, int max)
        {
            StringBuilder sb = new StringBuilder();
            string source = s ?? "";
            for (int i = 0; i < source.Length; i++) {
                char c = source[i];
                // Separators and control characters are dropped, so a name can never split a code
                // or break its line.
                if (c == '|' || c == ';' || c == '=' || char.IsControl(c)) continue;
                sb.Append(c);
            }
            string text = sb.ToString().Trim();
            if (text.Length > max)
                text = text.Substring(0, char.IsHighSurrogate(text[max - 1]) ? max - 1 : max).Trim();
            return text;
        }

        // #F90, F90 or FF9900 in; six upper-case hex digits out, or null
        public static string CleanHex(string s)
        {
            string n = (s ?? "").Trim().TrimStart('#').ToUpperInvariant();
            // F90 becomes FF9900.
            if (n.Length == 3) n = "" + n[0] + n[0] + n[1] + n[1] + n[2] + n[2];
            if (n.Length != 6) return null;
            foreach (char c in n) if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return null;
            return n;
        }
    }
}
