/*
 * Credits pieces already standing in a world to their builders. WorldObjects reads the game's
 * network object table through reflection. Run walks that table and keeps objects with a nonzero
 * creator whose prefab is a Piece with a build cost. For each one it adds one Built count, plus
 * each material's amount, to the given StatsStore under "id:" and the creator number. Ready is
 * checked first because both game singletons must exist.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BuildStats
{
    // Counting the pieces that are already standing when a world is first seen. Pieces are remembered
    // only from the moment the mod runs, so everything built before that is found by going through
    // the world itself. This runs once per world, when its stats file does not exist yet.
    internal static class Backfill
    {
        // Builders whose name is not known yet are counted under their account id.
        internal const string IdPrefix = "id:";

        /// <summary>
        /// This private field is looked up by name. If it is not found, this is null and
        /// WorldObjects returns null.
        /// </summary>
        private static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        internal static bool Ready => ZDOMan.instance != null && ZNetScene.instance != null;

        internal static IEnumerable WorldObjects()
        {
            // Returns null when the field is missing or does not hold a dictionary; callers then
            // log and skip their scan.
            return ObjectsField?.GetValue(ZDOMan.instance) is IDictionary objects ? objects.Values : null;
        }

        internal static void Run(StatsStore store)
        {
            IEnumerable objects = WorldObjects();
            if (objects == null)
            {
                Plugin.Log.LogWarning("Could not read the world's objects; skipping the count of existing builds.");
                return;
            }

            int counted = 0;
            foreach (object item in objects)
            {
                if (!(item is ZDO zdo))
                {
                    continue;
                }
                long creator = zdo.GetLong("creator", 0L);
                if (creator == 0L)
                {
                    continue; // The ground, trees, ores, dungeons: not built by a player.
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Only prefabs that are pieces with at least one build requirement are counted.
                if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0)
                {
                    continue;
                }
                // Example: creator 123 gives builder "id:123", which StatsSync renames once a name
                // for 123 is found.
                string builder = IdPrefix + creator;
                store.Add(builder, Category.Built, piece.m_name, 1);
                foreach (Piece.Requirement material in piece.m_resources)
                {
                    if (material?.m_resItem != null)
                    {
                        // A piece needing 2 of one material and 1 of another adds 2 and 1;
                        // requirements with an amount of zero are dropped by StatsStore.Add.
                        store.Add(builder, Category.BuildMaterials, material.m_resItem.m_itemData.m_shared.m_name, material.m_amount);
                    }
                }
                counted++;
            }
            Plugin.Log.LogInfo($"Counted {counted} pieces already built in this world.");
        }
    }
}
