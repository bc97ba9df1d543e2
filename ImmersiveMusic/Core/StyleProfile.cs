namespace ImmersiveMusic.Core
{
    /// <summary>
    /// One lyric look, every knob. A preset is one of these; so is the code that
    /// shares it.
    /// </summary>
    public sealed class StyleProfile
    {
        // ---- Look: the words -------------------------------------------------
        public string Name     = "";
        public LyricFont Font;              // family
        public string FontFile = "";        // a font file brought with the Scene
        public float Size      = 1f;
        public bool Bold;
        public bool Italic;
        public float Weight;                // weight axis
        public float Spacing;               // letter spacing
        public LyricSkin Skin;
        public float Outline;               // rim width
        public string OutlineCustom = "0D0A09"; // hex, used while OutlineColor = custom
        public EdgeColor OutlineColor;
        public int Depth       = 6;         // offset layers, 0 off
        public float Tint      = 1f;        // depth layers pulled toward the word's own colour

        // ---- Look: the colour ------------------------------------------------
        public ColorTheme Theme;             // palette family
        public bool TrueColour;
        public float Unsung      = 0.42f;    // how dim the unsung part is
        public SungFill Fill;                // body of the sung part
        public float Feather;                // soft wash
        public bool Shine;                   // colour inside the bloom
        public bool Glow         = true;     // the halo
        public float Halo;                   // edge shine around the letters
        public float HaloSize    = 0.22f;
        public float HaloTravel;             // how far it rolls along the line
        public HaloColor HaloColor;
        public string HaloCustom = "FFD27A"; // hex, used while HaloColor = custom
        public bool Flicker;

        // ---- Motion: the scene ------------------------------------------------
        public float Dof;                    // depth of field
        public float ShadowSize;             // depth shadow behind the line
        public float Scrim;                  // dim behind the lines

        // ---- Motion: the word ------------------------------------------------
        public float Float         = 0.1f;   // sung lines rise this many character heights
        public float Hop           = 1f;     // per-character wave height
        public LongNote LongNote = LongNote.Swell; // a note held long
        public float LongAmount    = 1f;     // strength of the long-note motion
        public float Wiggle        = 0.55f;
        public bool Underline      = false;

        public float Shadow        = 0.7f;   // newest-line alpha
        public float Ghost         = 0.32f;  // finished-line alpha behind that line

        // The secondary line: size and opacity.
        public float TrScale = 0.66f;
        public float TrAlpha = 0.92f;

        public LyricIntro Intro;
        public LyricOutro Outro;

        public float Spring;

        public LyricEffect Effect;

        /// <summary>
        /// MemberwiseClone is shallow: value fields are copied, and referenced objects, strings
        /// included, are shared.
        /// </summary>
        public StyleProfile Clone() { return (StyleProfile)MemberwiseClone(); }

        public string ToCode() => StyleCode.Write(this);

        /// <summary>Same look: the bodies of both codes are equal.</summary>
        public bool SameLook(StyleProfile other)
        {
            // Null never counts as the same look.
            if (other == null) return false;
            return StyleCode.Body(this) == StyleCode.Body(other);
        }
    }

    /// <summary>One editable field of StyleProfile, reached through reflection.</summary>
    public sealed class StyleField
    {
        public string Key;                        // code key
        public string GroupZh, GroupEn;           // editor header
        public string NameZh,  NameEn;            // editor row label
        public float Min, Max, Step;              // numbers only
        public FieldUnit Unit;                    // numbers only: how to show it
        public bool Hex;                          // string rows that are colour slots (StyleCode.CleanHex cleanses)
        public bool File;                         // string rows that name a file
        public string[] LabelsZh, LabelsEn;       // enum rows, in declaration order
        public string HintZh = "";                // editor help line
        public string HintEn = "";
        public System.Func<StyleProfile, bool> When; // hide unless this holds

        /// <summary>The backing field: the field never copies a value, it only points at it.</summary>
        public System.Reflection.FieldInfo Info;
        public System.Type Type => Info.FieldType;

        public bool IsNumber => Type == typeof(float) || Type == typeof(int);

        /// The current value, boxed: float, int, bool, an enum value, or a string.
        public object Get(StyleProfile p) => Info.GetValue(p);
        public void Set(StyleProfile p, object v) => Info.SetValue(p, v);

        public bool Shown(StyleProfile p) => When == null || When(p);

        /// <summary>Current value as editable text. Bool: "1"/"0"; enum: its name.</summary>
        public string Text(StyleProfile p)
        {
            object v = Get(p);
            // Invariant culture keeps a dot as the decimal mark under any locale. At most three
            // decimals: 0.4567 gives "0.457".
            if (v is float f) return f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "1" : "0";
            return v?.ToString() ?? "";
        }

        /// <summary>Read user text back into the right type, clamped to range. False = not a number.</summary>
        public bool TryParse(string s, out object v)
        {
            // Null reads as empty text.
            v = null; s = (s ?? "").Trim();
            if (Type == typeof(float))
            {
                if (!float.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float f)) return false;
                // Invariant parsing accepts "NaN" and "Infinity". A NaN would pass through the
                // clamp below unchanged, so both are refused.
                if (float.IsNaN(f) || float.IsInfinity(f)) return false;
                // Out-of-range input is clamped, not refused. With Min 0 and Max 1, "1.7" becomes
                // 1.
                v = System.Math.Max(Min, System.Math.Min(Max, f)); return true;
            }
            if (Type == typeof(int))
            {
                if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int i)) return false;
                // Clamped as a float because Min and Max are floats, then cast back to int.
                v = (int)System.Math.Max(Min, System.Math.Min(Max, i)); return true;
            }
            if (Type == typeof(bool))
            {
                string t = s.ToLowerInvariant();
                // Case-insensitive, so "ON" and "True" work too.
                if (t == "1" || t == "true"  || t == "on")  { v = true;  return true; }
                if (t == "0" || t == "false" || t == "off") { v = false; return true; }
                return false;
            }
            if (Type.IsEnum)
            {
                // Numeric text such as "2" is refused, even though Enum.Parse would take it.
                foreach (string name in System.Enum.GetNames(Type))   // key names only
                    if (string.Equals(name, s, System.StringComparison.OrdinalIgnoreCase))
                    { v = System.Enum.Parse(Type, name); return true; }
                return false;
            }
            if (Hex)
            {
                string h = StyleCode.CleanHex(s);
                // A colour that CleanHex rejects fails the parse.
                if (h == null) return false;
                v = h; return true;
            }
            // Any other string row always succeeds.
            v = StyleCode.CleanText(s, 60); return true;
        }

        /// <summary>One step: numbers move by Step, snap to its grid and clamp; bools flip;
        /// enums cycle.</summary>
        public void Nudge(StyleProfile p, int dir)
        {
            object v = Get(p);
            if (v is bool b) { Set(p, !b); return; }
            if (v is float f)
            {
                // Moves, then snaps to the Step grid. With Step 0.05, 0.43 stepped up gives 0.48 /
                // 0.05 = 9.6, rounded to 10, so 0.5. Rounding to 4 places trims float noise.
                double g = System.Math.Round((f + dir * Step) / Step) * Step;
                Set(p, (float)System.Math.Max(Min, System.Math.Min(Max, System.Math.Round(g, 4))));
                return;
            }
            // Ints move by dir, not by Step.
            if (v is int i) { Set(p, (int)System.Math.Max(Min, System.Math.Min(Max, i + dir))); return; }
            if (Type.IsEnum)
            {
                var values = System.Enum.GetValues(Type);
                int at = System.Array.IndexOf(values, v);
                // Wraps both ways: forward from the last value gives the first, backward from the
                // first gives the last.
                Set(p, values.GetValue(((at + dir) % values.Length + values.Length) % values.Length));
            }
        }

        /// <summary>How the editor shows the current value.</summary>
        public string Show(StyleProfile p, bool zh)
        {
            object v = Get(p);
            if (v is bool b) return b ? (zh ? "开" : "on") : (zh ? "关" : "off");
            // Percent shows 0.42 as "42%". Spacing is already in percent, so 3 shows "+3%" and 0
            // shows "0%". Em shows 0.1 as "0.10 em".
            if (v is float f)
                return Unit switch
                {
                    FieldUnit.Percent => System.Math.Round(f * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%",
                    FieldUnit.Em      => f.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + (zh ? " 字高" : " em"),
                    FieldUnit.Spacing => (f > 0 ? "+" : "") + System.Math.Round(f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%",
                    _                 => f.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                };
            // A zero count of Layers reads as off, matching Depth, where 0 is off.
            if (v is int i) return i == 0 && Unit == FieldUnit.Layers ? (zh ? "关" : "off")
                                                                      : i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (Type.IsEnum)
            {
                // Labels are indexed by the enum's number, so they need declaration order and
                // values starting at 0. Otherwise the enum name shows.
                int at = System.Convert.ToInt32(v);
                var labels = zh ? LabelsZh : LabelsEn;
                return labels != null && at >= 0 && at < labels.Length ? labels[at] : v.ToString();
            }
            string s = v as string ?? "";
            // Colour slots get a leading "#". An empty plain string shows as none.
            return Hex ? "#" + s : s == "" ? (zh ? "未选" : "none") : s;
        }
    }
}
