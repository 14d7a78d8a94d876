/*
 * Parses a plain-text manifest into entries, each with a lowercase SHA-256 hash, a byte size and a
 * relative path, and keeps the launcher's own entry apart from the other files. Signature joins
 * every hash and path in order into one string. Sha256Of hashes a file on disk in the same
 * lowercase hex form, so the result can be compared directly with an entry's hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Dorlaria.Launcher
{
    // The list of tracked files, one per line:
    //
    //   # comments
    //   version <text>
    //   launcher <sha256> <size> <path>
    //   file <sha256> <size> <path>
    public sealed class Manifest
    {
        public sealed class Entry
        {
            public string Sha256;
            public long Size;
            public string Path;		// relative to the DataDir, '/' separators
        }
        public string Version = "?";
        public readonly List<Entry> Files = new List<Entry>();
        public Entry Launcher;		// the launcher's own entry, if listed

        // changes whenever any listed file changes
        public string Signature
        {
            // A missing Launcher entry contributes an empty string, so the result then starts with
            // '|'.
            get { return (Launcher?.Sha256) + "|" + string.Join("|", Files.ConvertAll(e => e.Sha256 + " " + e.Path)); }
        }

        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Splitting into at most four parts keeps the whole rest of the line as the path,
                // so paths may contain spaces.
                var p = line.Split(new[] { ' ' }, 4);
                // Substring(8) drops the "version " prefix and keeps any spaces inside the text; a
                // bare "version" line is skipped.
                if (p[0] == "version" && p.Length > 1) { m.Version = line.Substring(8).Trim(); continue; }
                if (p[0] != "launcher" && p[0] != "file") continue;
                if (p.Length != 4) continue;
                // long.Parse throws on a non-numeric size, which fails the whole parse.
                var e = new Entry { Sha256 = p[1].ToLowerInvariant(), Size = long.Parse(p[2]), Path = p[3] };
                // Rejects parent references, drive colons and rooted paths in either separator
                // style, so every path stays under the data directory.
                if (e.Path.Contains("..") || e.Path.Contains(":") || e.Path.StartsWith("/") || e.Path.StartsWith("\\") || Path.IsPathRooted(e.Path.Replace('/', Path.DirectorySeparatorChar)))
                    throw new InvalidDataException("bad path in manifest: " + e.Path);
                // A later launcher line replaces an earlier one; file lines accumulate in order,
                // duplicates included.
                if (p[0] == "launcher") m.Launcher = e; else m.Files.Add(e);
            }
            return m;
        }

        public static string Sha256Of(string file)
        {
            // A missing file yields null, which never equals an entry's hash string.
            if (!File.Exists(file)) return null;
            using (var s = File.OpenRead(file))
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
    }
}
