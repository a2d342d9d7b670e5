/*
 * Holds integer counts keyed by player, category and token name, and moves them between memory,
 * network packages and a tab-separated file. Every path that adds counts (AddAll, Rename, Read,
 * Load) goes through Add, so empty names and non-positive amounts never get in. Flags are
 * world-wide markers kept beside the counts. They are saved to and loaded from the file, but they
 * are not part of the package format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BuildStats
{
    internal sealed class StatsStore
    {
        /// <summary>
        /// Category values are used as array indexes, so they must run from 0 to CategoryCount - 1.
        /// </summary>
        internal const int CategoryCount = 4;

        /// <summary>
        /// For each player, one dictionary per category maps a token to its total. Player names are
        /// compared case-sensitively.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>[]> _players =
            new Dictionary<string, Dictionary<string, int>[]>(StringComparer.Ordinal);

        /// <summary>
        /// Clear empties only the counts; these markers survive it.
        /// </summary>
        private readonly HashSet<string> _flags = new HashSet<string>(StringComparer.Ordinal);

        // Facts about the world as a whole rather than about any player (a backfill that has
        // already run must not be run again), written into the same file as comment lines,
        // so they are never read as counts.
        private const string FlagPrefix = "#! ";

        internal bool HasFlag(string flag) => _flags.Contains(flag);

        internal void SetFlag(string flag) => _flags.Add(Clean(flag));

        /// <summary>
        /// Players are sorted ignoring case for display, but lookups stay case-sensitive, so "ann"
        /// and "Ann" are two players.
        /// </summary>
        internal IEnumerable<string> Players => _players.Keys.OrderBy(p => p, StringComparer.OrdinalIgnoreCase);

        internal bool IsEmpty => _players.Count == 0;

        internal void Add(string player, Category category, string token, int amount)
        {
            if (string.IsNullOrEmpty(player) || string.IsNullOrEmpty(token) || amount <= 0)
            {
                return;
            }

            if (!_players.TryGetValue(player, out Dictionary<string, int>[] rows))
            {
                rows = new Dictionary<string, int>[CategoryCount];
                for (int i = 0; i < CategoryCount; i++)
                {
                    rows[i] = new Dictionary<string, int>(StringComparer.Ordinal);
                }
                _players[player] = rows;
            }

            // Adding 1 Wood wall twice to a new player leaves that row at 2, because a missing
            // token starts from 0.
            Dictionary<string, int> row = rows[(int)category];
            row.TryGetValue(token, out int current);
            row[token] = current + amount;
        }

        internal void AddAll(StatsStore other)
        {
            foreach (KeyValuePair<string, Dictionary<string, int>[]> player in other._players)
            {
                for (int c = 0; c < CategoryCount; c++)
                {
                    foreach (KeyValuePair<string, int> token in player.Value[c])
                    {
                        Add(player.Key, (Category)c, token.Key, token.Value);
                    }
                }
            }
        }

        internal bool Rename(string from, string to)
        {
            // Returns false when the names match or the source is unknown; callers treat true as a
            // change to the world.
            if (from == to || !_players.TryGetValue(from, out Dictionary<string, int>[] rows))
            {
                return false;
            }
            _players.Remove(from);
            for (int c = 0; c < CategoryCount; c++)
            {
                foreach (KeyValuePair<string, int> token in rows[c])
                {
                    // Rows merge into any the target already has: "id:7" with 2 walls, renamed to
                    // a player who already has 3, leaves 5.
                    Add(to, (Category)c, token.Key, token.Value);
                }
            }
            return true;
        }

        internal int Get(string player, Category category, string token)
        {
            return _players.TryGetValue(player, out Dictionary<string, int>[] rows)
                && rows[(int)category].TryGetValue(token, out int amount) ? amount : 0;
        }

        internal IEnumerable<string> Tokens(Category category)
        {
            // Returns every token used by any player in that category, each listed once.
            return _players.Values.SelectMany(r => r[(int)category].Keys).Distinct();
        }

        internal void Clear() => _players.Clear();

        // Counts go as integers, so no number format can get in the way of another platform.
        internal void Write(ZPackage pkg)
        {
            // Layout: the player count, then for each player its name and, for each category in
            // order, a token count followed by name and amount pairs. Read expects exactly this
            // order.
            pkg.Write(_players.Count);
            foreach (KeyValuePair<string, Dictionary<string, int>[]> player in _players)
            {
                pkg.Write(player.Key);
                for (int c = 0; c < CategoryCount; c++)
                {
                    pkg.Write(player.Value[c].Count);
                    foreach (KeyValuePair<string, int> token in player.Value[c])
                    {
                        pkg.Write(token.Key);
                        pkg.Write(token.Value);
                    }
                }
            }
        }

        internal static StatsStore Read(ZPackage pkg)
        {
            var store = new StatsStore();
            int players = pkg.ReadInt();
            for (int p = 0; p < players; p++)
            {
                string player = pkg.ReadString();
                for (int c = 0; c < CategoryCount; c++)
                {
                    int tokens = pkg.ReadInt();
                    for (int t = 0; t < tokens; t++)
                    {
                        string token = pkg.ReadString();
                        int amount = pkg.ReadInt();
                        store.Add(player, (Category)c, token, amount);
                    }
                }
            }
            return store;
        }

        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The data is written to a temporary file first, so a failure while writing leaves the
            // previous file in place.
            string tmp = path + ".tmp";
            using (var writer = new StreamWriter(tmp))
            {
                writer.WriteLine("# BuildStats: player, category (Built, BuildMaterials, CraftMaterials, Crafted), name, count");
                foreach (string flag in _flags)
                {
                    writer.WriteLine(FlagPrefix + flag);
                }
                foreach (KeyValuePair<string, Dictionary<string, int>[]> player in _players)
                {
                    for (int c = 0; c < CategoryCount; c++)
                    {
                        foreach (KeyValuePair<string, int> token in player.Value[c])
                        {
                            // Clean turns tabs and line breaks into spaces, so each count stays
                            // one line of four fields.
                            writer.WriteLine($"{Clean(player.Key)}\t{(Category)c}\t{Clean(token.Key)}\t{token.Value}");
                        }
                    }
                }
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tmp, path);
        }

        internal static StatsStore Load(string path)
        {
            var store = new StatsStore();
            if (!File.Exists(path))
            {
                return store;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                // A flag line also starts with "#", so once recorded it is skipped as a comment
                // just below.
                if (line.StartsWith(FlagPrefix))
                {
                    store._flags.Add(line.Substring(FlagPrefix.Length));
                }
                if (line.StartsWith("#"))
                {
                    continue;
                }
                var parts = line.Split('\t');
                // The fields are player, category, token and count. The category must parse as a
                // Category and the count as an integer.
                if (parts.Length != 4 || !Enum.TryParse(parts[1], out Category category) || !int.TryParse(parts[3], out int amount))
                {
                    continue; // a damaged line is dropped rather than being allowed to empty the whole store
                }
                store.Add(parts[0], category, parts[2], amount);
            }
            return store;
        }

        private static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }
}
