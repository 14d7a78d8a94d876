/*
 * Keeps a translation table merged from one or more JSON texts and translates interface strings
 * with it. Load scans each text for quoted key/value pairs, with later texts overriding earlier
 * keys. It then compiles every key containing brace placeholders into an anchored regex. T tries
 * an exact lookup first, then those templates in dictionary enumeration order, putting the
 * captured text into the translated value. Static helpers read a language's JSON from an embedded
 * resource or a data-directory cache, write it back, and return null or do nothing on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dorlaria.Launcher
{
    public sealed class Lang
    {
        public static readonly string[] Codes = { "en", "es", "pt", "fr" };
        public static readonly string[] Names = { "English", "Español", "Português", "Français" };

        private Dictionary<string, string> _map = new Dictionary<string, string>();
        /// <summary>
        /// Kept in step with _tplOut: entry i pairs a compiled key pattern with its placeholder
        /// tokens, braces included, in the order they appear in the key.
        /// </summary>
        private List<KeyValuePair<Regex, string[]>> _tpls = new List<KeyValuePair<Regex, string[]>>();
        private List<string> _tplOut = new List<string>();

        /// <summary>
        /// Stays false until a Load yields at least one pair.
        /// </summary>
        public bool Loaded { get { return _map.Count > 0; } }

        public void Load(params string[] jsons)
        {
            var m = new Dictionary<string, string>();
            foreach (var j in jsons)
            {
                if (string.IsNullOrEmpty(j)) continue;
                // A later argument wins for a shared key, so Load(embedded, cached) lets the
                // cached text override.
                foreach (var kv in Parse(j)) m[kv.Key] = kv.Value;
            }
            var tpls = new List<KeyValuePair<Regex, string[]>>();
            var outs = new List<string>();
            foreach (var kv in m)
            {
                if (kv.Key.IndexOf('{') < 0) continue;
                var names = new List<string>();
                var sb = new StringBuilder("^");
                // The capturing group makes Split keep the placeholders, so "Hello {name}!" gives
                // "Hello ", "{name}" and "!", which compile to ^Hello\ ([\s\S]+?)!$.
                foreach (var seg in Regex.Split(kv.Key, @"(\{[^{}]+\})"))
                {
                    if (seg.Length == 0) continue;
                    if (Regex.IsMatch(seg, @"^\{[^{}]+\}$")) { names.Add(seg); sb.Append(@"([\s\S]+?)"); }
                    else sb.Append(Regex.Escape(seg));
                }
                tpls.Add(new KeyValuePair<Regex, string[]>(new Regex(sb.Append("$").ToString()), names.ToArray()));
                outs.Add(kv.Value);
            }
            // All three fields are replaced together only after parsing and compiling finish, so
            // an exception leaves the previous table in use.
            _map = m; _tpls = tpls; _tplOut = outs;
        }

        public string T(string s)
        {
            // Empty input or an empty table returns the input unchanged.
            if (string.IsNullOrEmpty(s) || _map.Count == 0) return s;
            string v;
            if (_map.TryGetValue(s, out v)) return v;
            for (int i = 0; i < _tpls.Count; i++)
            {
                var mt = _tpls[i].Key.Match(s);
                if (!mt.Success) continue;
                var text = _tplOut[i]; var names = _tpls[i].Value;
                // Group k+1 belongs to names[k] because placeholders were captured left to right.
                // With the value "Hola {name}!" and the input "Hello Ana!", "{name}" becomes
                // "Ana", giving "Hola Ana!".
                for (int k = 0; k < names.Length; k++) text = text.Replace(names[k], mt.Groups[k + 1].Value);
                return text;
            }
            return s;
        }

        /// <summary>
        /// Only quoted strings matter: successive strings are taken as key, value, key, value, and
        /// braces, colons, commas and unquoted values between them are skipped.
        /// </summary>
        static Dictionary<string, string> Parse(string json)
        {
            var i = 0;
            Func<string> str = () =>
            {
                // Entered with i on the opening quote, and leaves i just past the closing quote.
                var sb = new StringBuilder(); i++;
                while (i < json.Length && json[i] != '"')
                {
                    char c = json[i++];
                    if (c == '\\')
                    {
                        char e = json[i++];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            // Reads the next four hex digits as one UTF-16 code unit.
                            case 'u': sb.Append((char)Convert.ToInt32(json.Substring(i, 4), 16)); i += 4; break;
                            // Escapes such as \" \\ and \/ append the escaped character itself.
                            default: sb.Append(e); break;
                        }
                    }
                    else sb.Append(c);
                }
                i++; return sb.ToString();
            };
            var r = new Dictionary<string, string>();
            while (i < json.Length)
            {
                while (i < json.Length && json[i] != '"') i++;
                if (i >= json.Length) break;
                var key = str();
                while (i < json.Length && json[i] != '"') i++;
                // A final key with no string after it is dropped.
                if (i >= json.Length) break;
                r[key] = str();
            }
            return r;
        }

        public static string Embedded(string code)
        {
            try
            {
                // Looks for the resource named "lang.<code>.json", and returns null when it is
                // absent or reading fails.
                using (var stream = typeof(Lang).Assembly.GetManifestResourceStream("lang." + code + ".json"))
                {
                    if (stream == null) return null;
                    using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
                }
            }
            catch { return null; }
        }

        public static string Cached(string dataDir, string code)
        {
            try
            {
                var path = Path.Combine(dataDir, "lang", code + ".json");
                // The cache file is dataDir/lang/<code>.json, and a missing file or a read error
                // yields null.
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
            }
            catch { return null; }
        }

        public static void Save(string dataDir, string code, string json)
        {
            try
            {
                var dir = Path.Combine(dataDir, "lang");
                Directory.CreateDirectory(dir);
                // Writes UTF-8 without a byte order mark, creating the folder first; any error is
                // ignored.
                File.WriteAllText(Path.Combine(dir, code + ".json"), json, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
