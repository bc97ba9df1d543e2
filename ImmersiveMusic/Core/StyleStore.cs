using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ImmersiveMusic.Core
{
    // The styles people made or took in, one style code per line of a text file.
    public sealed class StyleStore
    {
        private readonly string file;
        // Set when the file is there but could not be read, so Save does not overwrite it.
        private bool unread;
        /// <summary>
        /// Changing this list directly does not save; Add, Remove and Rename do.
        /// </summary>
        public readonly List<StyleProfile> User = new List<StyleProfile>();
        /// <summary>
        /// A no-op until set, so it can be called without a null check.
        /// </summary>
        public Action<string> Log = s => { };

        public StyleStore(string file)
        {
            this.file = file;
            Load();
        }

        public void Load()
        {
            // Cleared first so a reload replaces rather than appends. If reading the file fails,
            // the list stays empty and the file is left as it is.
            User.Clear(); unread = false;
            try {
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
                    StyleProfile p;
                    string error;
                    // Blank or foreign lines are skipped silently.
                    if (!StyleCode.TryParse(line, out p, out error)) continue;
                    // Clashing names are renumbered in memory only; the file changes at the next
                    // Save.
                    p.Name = UniqueName(p.Name, null);
                    User.Add(p);
                }
            } catch (Exception e) {
                unread = true;
                Log("styles: could not read " + file + ": " + e.Message);
            }
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(file) || unread) return;
            try {
                string folder = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                List<string> lines = new List<string>();
                foreach (StyleProfile p in User) lines.Add(p.ToCode());
                // The whole file is rewritten each time, as UTF-8 without a byte order mark.
                File.WriteAllLines(file, lines.ToArray(), new UTF8Encoding(false));
            } catch (Exception e) {
                Log("styles: could not write " + file + ": " + e.Message);
            }
        }

        public StyleProfile Find(string name)
        {
            foreach (StyleProfile p in User) if (p.Name == name) return p;
            return null;
        }

        // A name no other own style and no preset uses; a clash gets a number: "Name 2", "Name 3" …
        public string UniqueName(string wanted, StyleProfile self)
        {
            string name = StyleCode.CleanName(wanted);
            Func<string, bool> taken = n => {
                // self is skipped so a style can keep its own name.
                foreach (StyleProfile p in User) if (p != self && p.Name == n) return true;
                foreach (StylePreset preset in StylePresets.All) if (preset.NameZh == n || preset.NameEn == n) return true;
                return false;
            };
            if (!taken(name)) return name;

            string stem = name;
            int space = stem.LastIndexOf(' ');
            int number;
            // A trailing number is dropped first: if "Mix 2" is taken, the next try is "Mix 3",
            // not "Mix 2 2".
            if (space > 0 && int.TryParse(stem.Substring(space + 1), out number)) stem = stem.Substring(0, space);
            // 20 characters, a space and up to three digits stay within MaxName's 24.
            if (stem.Length > 20) stem = stem.Substring(0, 20).Trim();
            for (int i = 2; ; i++) {
                string candidate = stem + " " + i;
                if (!taken(candidate)) return candidate;
            }
        }

        public StyleProfile Add(StyleProfile p)
        {
            p.Name = UniqueName(p.Name, null);
            User.Add(p);
            Save();
            return p;
        }

        public void Remove(StyleProfile p)
        {
            // Saves only if the style was in the list.
            if (User.Remove(p)) Save();
        }

        public void Rename(StyleProfile p, string name)
        {
            p.Name = UniqueName(name, p);
            Save();
        }
    }
}
