/*
 * Keeps each character's personal key set in a text file: a "#created=<ticks>" line, then one
 * "id|name|key,key" line per character. Every accessor first calls EnsureLoaded, which reloads
 * from disk whenever the world name changes. Every change rewrites the whole file at once and
 * marks Net.AllKeysDirty. Key and name comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace PersonalProgression
{
    /// <summary>
    /// Result of FindByName. Several characters can share a name, so callers get a list of these.
    /// </summary>
    internal sealed class CharacterRef
    {
        public long Id;
        public string Name;
        public CharacterRef(long id, string name) { Id = id; Name = name; }
    }

    /// <summary>
    /// Server side record of every personal key each character has, persisted per world under
    /// BepInEx/config/PersonalProgression so it survives restarts. The file is named after the
    /// world, so different worlds never share a ledger. Touch registers a character, so it is
    /// listed before it has earned a key.
    /// </summary>
    internal static class KeyLedger
    {
        private sealed class Entry
        {
            public string Name = "";
            public HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly Dictionary<long, Entry> Entries = new Dictionary<long, Entry>();
        /// <summary>
        /// Null until the first call, so the first access always loads.
        /// </summary>
        private static string _loadedWorld;
        private static DateTime _createdUtc;

        private static string FilePath(string world) =>
            Path.Combine(Paths.ConfigPath, "PersonalProgression", Sanitize(world) + ".keys.txt");

        /// <summary>
        /// Characters not allowed in file names become '_', so a world named "a/b" is stored as
        /// a_b.keys.txt.
        /// </summary>
        private static string Sanitize(string s) => new string(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        private static void EnsureLoaded()
        {
            var world = GameAccess.WorldName();
            if (_loadedWorld == world) return;

            // Switching worlds drops the previous world's entries. A world without a file gets one
            // at once, holding only the created line.
            Entries.Clear();
            _loadedWorld = world;
            _createdUtc = DateTime.UtcNow;   // used when the file has no created line
            var path = FilePath(world);
            if (!File.Exists(path)) { Save(); return; }

            foreach (var line in File.ReadAllLines(path))
            {
                // "#created=" is nine characters, hence Substring(9). An unparsable created line
                // falls through and is then skipped as a malformed record.
                if (line.StartsWith("#created=") && long.TryParse(line.Substring(9), out var ticks))
                {
                    _createdUtc = new DateTime(ticks, DateTimeKind.Utc);
                    continue;
                }
                var f = line.Split('|');
                // Lines with fewer than three fields or a non-numeric id are skipped. Extra fields
                // are ignored, and a repeated id keeps its last line.
                if (f.Length < 3 || !long.TryParse(f[0], out var id)) continue;
                var entry = new Entry { Name = f[1] };
                foreach (var k in f[2].Split(',').Where(k => k.Length > 0)) entry.Keys.Add(k);
                Entries[id] = entry;
            }
            Plugin.Log.LogInfo($"Loaded personal keys for {Entries.Count} characters ({world})");
        }

        private static void Save()
        {
            Net.AllKeysDirty = true;   // rebuild the client-facing summary
            var path = FilePath(_loadedWorld);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string> { "#created=" + _createdUtc.Ticks };
            lines.AddRange(Entries.Select(kv =>
                $"{kv.Key}|{kv.Value.Name.Replace("|", "")}|{string.Join(",", kv.Value.Keys)}"));
            File.WriteAllLines(path, lines.ToArray());
        }

        internal static DateTime CreatedUtc { get { EnsureLoaded(); return _createdUtc; } }

        /// <summary>
        /// Returns true only the first time a character is seen, and writes the file only when the
        /// entry is new or the name changed.
        /// </summary>
        internal static bool Touch(long playerId, string name)
        {
            EnsureLoaded();
            bool isNew = !Entries.TryGetValue(playerId, out var e);
            if (isNew) { e = new Entry(); Entries[playerId] = e; }
            if (e.Name != name) { e.Name = name; Save(); }
            else if (isNew) Save();
            return isNew;
        }

        internal static List<string> GetKeys(long playerId)
        {
            EnsureLoaded();
            // Returns a copy, so callers cannot change the stored set.
            return Entries.TryGetValue(playerId, out var e) ? e.Keys.ToList() : new List<string>();
        }

        internal static bool HasKey(long playerId, string key)
        {
            EnsureLoaded();
            return Entries.TryGetValue(playerId, out var e) && e.Keys.Contains(key);
        }

        internal static bool Add(long playerId, string key)
        {
            EnsureLoaded();
            if (!Entries.TryGetValue(playerId, out var e)) { e = new Entry(); Entries[playerId] = e; }
            // An unknown id gets an entry with an empty name. Adding a key already present in any
            // casing returns false and skips the save.
            if (!e.Keys.Add(key)) return false;
            Save();
            return true;
        }

        internal static bool Remove(long playerId, string key)
        {
            EnsureLoaded();
            if (!Entries.TryGetValue(playerId, out var e) || !e.Keys.Remove(key)) return false;
            Save();
            return true;
        }

        /// <summary>
        /// Keeps the character and its name and clears only the keys. An unknown id changes nothing
        /// and writes nothing.
        /// </summary>
        internal static void Reset(long playerId)
        {
            EnsureLoaded();
            if (Entries.TryGetValue(playerId, out var e)) { e.Keys.Clear(); Save(); }
        }

        internal static List<CharacterRef> FindByName(string name)
        {
            EnsureLoaded();
            return Entries.Where(kv => string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(kv => new CharacterRef(kv.Key, kv.Value.Name)).ToList();
        }
    }
}
