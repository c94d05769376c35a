using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaraTia.Hub
{
    /// <summary>
    /// Russian interface strings are looked up in a tab-separated table with up to three target
    /// languages (a missing column falls back to the first one). Text without a match stays as it is.
    /// </summary>
    internal sealed class UiDict
    {
        /// <summary>
        /// Keys are the trimmed Russian text; a repeated key takes the later row's translations.
        /// </summary>
        private readonly Dictionary<string, string[]> _exact = new Dictionary<string, string[]>();
        /// <summary>
        /// Upper-case alias of each exact key; the first row that produces a given upper-case form
        /// keeps it.
        /// </summary>
        private readonly Dictionary<string, string[]> _upper = new Dictionary<string, string[]>();
        private readonly List<KeyValuePair<Regex, string[]>> _patterns = new List<KeyValuePair<Regex, string[]>>();
        /// <summary>
        /// One cache per language index 0..2; misses are stored as null too.
        /// </summary>
        private readonly Dictionary<string, string>[] _cache = { new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>() };

        /// <summary>
        /// Upper-case aliases are not counted; they point at the same rows as the exact keys.
        /// </summary>
        public int Rows { get { return _exact.Count + _patterns.Count; } }

        private static readonly Regex Cyr = new Regex("[А-Яа-яЁё]");
        private static readonly Regex Hole = new Regex(@"\{(n|s)\}");

        public void Load(TextReader r)
        {
            var pats = new List<Tuple<int, Regex, string[]>>();
            string line;
            while ((line = r.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var c = line.Split('\t');
                if (c.Length < 2 || c[0].Trim().Length == 0) continue;
                // Trimmed because Find trims the text before lookup.
                string ru = Unescape(c[0]).Trim();
                string en = Unescape(c[1]);
                // An empty or absent second or third column reuses the first translation.
                string second = c.Length > 2 && c[2].Length > 0 ? Unescape(c[2]) : en;
                string third = c.Length > 3 && c[3].Length > 0 ? Unescape(c[3]) : en;
                var texts = new[] { en, second, third };
                if (!Hole.IsMatch(ru))
                {
                    _exact[ru] = texts;
                    string upper = ru.ToUpperInvariant();
                    if (!_upper.ContainsKey(upper)) _upper[upper] = texts;
                    continue;
                }
                // {n} matches a number, {s} matches a word or a short phrase. The rest of the line is
                // literal text at any position ("COINS: {n}", "{s}×{n}", "Ежедневный вход: {s}/14 дней")
                // and lives outside the captures.
                var rx = new StringBuilder("^");
                // Counts the characters outside holes: "COINS: {n}" gives 7, so it is tried before
                // a bare "{s}" with 0.
                int last = 0, literal = 0;
                foreach (Match m in Hole.Matches(ru))
                {
                    rx.Append(Regex.Escape(ru.Substring(last, m.Index - last)));
                    literal += m.Index - last;
                    // {n} takes "-5", "1.5", "10:30" or "1,000". {s} is lazy, but the ^…$ anchors
                    // still make the match cover the whole text.
                    rx.Append(m.Groups[1].Value == "n" ? @"(-?[0-9]+(?:[.,:][0-9]+)*)" : "(.+?)");
                    last = m.Index + m.Length;
                }
                rx.Append(Regex.Escape(ru.Substring(last))).Append('$');
                literal += ru.Length - last;
                // Singleline lets {s} span newlines. Ties in literal length keep table order,
                // since OrderByDescending is stable.
                pats.Add(Tuple.Create(literal, new Regex(rx.ToString(), RegexOptions.Singleline), texts));
            }
            // Most specific template first.
            foreach (var p in pats.OrderByDescending(x => x.Item1)) _patterns.Add(new KeyValuePair<Regex, string[]>(p.Item2, p.Item3));
        }

        private static string Unescape(string s)
        {
            return s.Replace("\\t", "\t").Replace("\\n", "\n");
        }

        public static bool Russian(string s)
        {
            return s != null && Cyr.IsMatch(s);
        }

        private static readonly Regex OutHole = new Regex(@"\{(n|s|[1-9])\}");

        /// <summary>Translates a string into one of the three languages; null when nothing matches.
        /// Strings that do not match as a whole are tried line by line, then segment by segment
        /// between " · " separators. Results are cached per language.</summary>
        public string Translate(string text, int lang)
        {
            // Non-Russian text and an out-of-range language return null without touching the
            // cache.
            if (!Russian(text) || lang < 0 || lang > 2) return null;
            string cached;
            lock (_cache) { if (_cache[lang].TryGetValue(text, out cached)) return cached; }
            string r = Find(text, lang, 0);
            // Multi-line strings go line by line; untranslated lines stay as they are.
            if (r == null && text.Contains("\n"))
            {
                // A "\r" before each "\n" stays on its line; Find treats it as whitespace and puts
                // it back.
                var lines = text.Split('\n');
                bool any = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = Russian(lines[i]) ? Find(lines[i], lang, 0) : null;
                    if (ln != null) { lines[i] = ln; any = true; }
                }
                if (any) r = string.Join("\n", lines);
            }
            // Only runs when neither the whole text nor any single line matched.
            if (r == null && text.IndexOf('·') >= 0)
            {
                // The capture group keeps each " · " separator in the array, so text sits at even
                // indices and separators at odd ones: "Уровень 5 · Золото" splits into three
                // parts.
                var parts = Dot.Split(text);
                bool any = false;
                for (int i = 0; i < parts.Length; i += 2)
                {
                    string seg = Russian(parts[i]) ? Find(parts[i], lang, 0) : null;
                    if (seg != null) { parts[i] = seg; any = true; }
                }
                if (any) r = string.Concat(parts);
            }
            // Above 20000 entries the whole cache for that language is dropped rather than
            // trimmed.
            lock (_cache) { if (_cache[lang].Count > 20000) _cache[lang].Clear(); _cache[lang][text] = r; }
            return r;
        }

        private static readonly Regex Dot = new Regex(@"(\s+·\s+)");

        private string Find(string text, int lang, int depth)
        {
            // Surrounding whitespace is cut off for lookup and put back around the result.
            int i = 0, j = text.Length;
            while (i < j && char.IsWhiteSpace(text[i])) i++;
            while (j > i && char.IsWhiteSpace(text[j - 1])) j--;
            string core = text.Substring(i, j - i);
            string[] texts;
            if (_exact.TryGetValue(core, out texts)) return text.Substring(0, i) + texts[lang] + text.Substring(j);
            // All-capitals text finds its entry by the upper-case key and keeps its capitals.
            if (core.Length > 1 && core == core.ToUpperInvariant() && _upper.TryGetValue(core, out texts)) return text.Substring(0, i) + texts[lang].ToUpperInvariant() + text.Substring(j);
            // A template: Russian captures are translated on their own, then put into the target text
            // by order ({n}, {s}) or by number ({1}…{9}).
            foreach (var kv in _patterns)
            {
                var m = kv.Key.Match(core);
                if (!m.Success) continue;
                var groups = new List<string>();
                for (int k = 1; k < m.Groups.Count; k++)
                {
                    // Captures are translated at most two levels deep; a capture with no match
                    // goes in unchanged.
                    string g = m.Groups[k].Value, r = depth < 2 && Russian(g) ? Find(g, lang, depth + 1) : null;
                    groups.Add(r ?? g);
                }
                // Target text for the chosen language, with its holes still in it.
                string template = kv.Value[lang];
                int seq = 0;
                string filled = OutHole.Replace(template, mm =>
                {
                    string d = mm.Groups[1].Value;
                    // {1}…{9} pick a capture by its 1-based number. {n} and {s} take the next
                    // capture in order, counted apart from numbered holes. A missing capture
                    // becomes empty. With captures "5" and "14", "{2}/{1}" gives "14/5".
                    int k = char.IsDigit(d[0]) ? d[0] - '1' : seq++;
                    return k >= 0 && k < groups.Count ? groups[k] : "";
                });
                // The first matching template wins, and the list is sorted with the most literal
                // text first.
                return text.Substring(0, i) + filled + text.Substring(j);
            }
            // The span from the first to the last Cyrillic letter, widened by opening quotes and
            // trailing punctuation, is tried together with the text before it, with the text after it,
            // and alone.
            int s = -1, e = -1;
            // s and e stay -1 when the core has no Cyrillic letter, which skips both widening
            // loops and the split step.
            for (int t = 0; t < core.Length; t++) if (Cyr.IsMatch(core[t].ToString()))
            {
                if (s < 0) s = t;
                e = t;
            }
            while (s > 0 && "«\"(".IndexOf(core[s - 1]) >= 0) s--;
            while (e >= 0 && e + 1 < core.Length && ".,:;!?…)»\"".IndexOf(core[e + 1]) >= 0) e++;
            // Only when the span leaves something on either side; depth below 3 bounds the
            // recursion.
            if (e >= 0 && (s > 0 || e < core.Length - 1) && depth < 3)
            {
                foreach (var split in new[] { new[] { 0, e + 1 }, new[] { s, core.Length }, new[] { s, e + 1 } })
                {
                    // A split covering the whole core would retry the same text. For "★ Магазин"
                    // the first split is skipped and "Магазин" is matched with "★ " kept.
                    if (split[0] == 0 && split[1] == core.Length) continue;
                    string sub = Find(core.Substring(split[0], split[1] - split[0]), lang, depth + 1);
                    if (sub != null) return text.Substring(0, i) + core.Substring(0, split[0]) + sub + core.Substring(split[1]) + text.Substring(j);
                }
            }
            return null;
        }
    }
}
