/*
 * Collects account-id-to-name pairs so StatsSync can rename builders known only as "id:" keys.
 * FromWorld scans every network object for known id/name key pairs and for permitted-user lists.
 * FromOnlinePlayers reads the character objects of connected peers, plus the local player. Both
 * feed their results through Note, so zero ids, empty names and later duplicates are ignored.
 */
using System.Collections;
using System.Collections.Generic;

namespace BuildStats
{
    // Account/name pairs, read straight off the game's own data.
    internal static class NameFinder
    {
        /// <summary>
        /// Each entry is an id key followed by the key of the name stored beside it on the same
        /// object.
        /// </summary>
        private static readonly string[][] Pairs =
        {
            new[] { "owner", "ownerName" },
            new[] { "creator", "creatorName" },
            new[] { "playerID", "playerName" },
        };

        // Read off the world; the first name found for an account is the one kept.
        internal static Dictionary<long, string> FromWorld()
        {
            var names = new Dictionary<long, string>();
            IEnumerable objects = Backfill.WorldObjects();
            if (objects == null)
            {
                return names;
            }
            foreach (object item in objects)
            {
                if (!(item is ZDO zdo))
                {
                    continue;
                }
                foreach (string[] pair in Pairs)
                {
                    Note(names, zdo.GetLong(pair[0], 0L), zdo.GetString(pair[1], ""));
                }
                // Permitted users listed on an object, each with an id and a name.
                int users = zdo.GetInt("permitted", 0);
                // At most 100 permitted users are read from one object, whatever count the object
                // stores.
                for (int i = 0; i < users && i < 100; i++)
                {
                    Note(names, zdo.GetLong("pu_id" + i, 0L), zdo.GetString("pu_name" + i, ""));
                }
            }
            return names;
        }

        // Names of the players who are online now.
        internal static Dictionary<long, string> FromOnlinePlayers()
        {
            var names = new Dictionary<long, string>();
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return names;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null)
                {
                    // Peers whose character object is not present locally are skipped.
                    Note(names, character.GetLong("playerID", 0L), character.GetString("playerName", ""));
                }
            }
            Player self = Player.m_localPlayer; // a hosting player is not among the peers
            if (self != null)
            {
                Note(names, self.GetPlayerID(), self.GetPlayerName());
            }
            return names;
        }

        private static void Note(Dictionary<long, string> names, long id, string name)
        {
            // The first name stays; a later pair for the same id is dropped.
            if (id != 0 && !string.IsNullOrEmpty(name) && !names.ContainsKey(id))
            {
                names[id] = name;
            }
        }
    }
}
