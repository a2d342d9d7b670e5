/*
 * Credits items crafted before tracking began to their crafters, grouped by item type. ScanWorld
 * walks every network object once per world, and ScanObject reads the item data each kind stores:
 * container inventories, loose item drops, item stands and armour stand slots. The last two go
 * through CountSaved and the game's private LoadFromZDO overloads, found by reflection.
 * ScanInventory does the same for one player's inventory into a fresh store that the caller sends
 * on. Count alone decides whether an item was crafted and how much it adds.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BuildStats
{
    // Counting crafted items that already exist: in chests and crafting stations, on item stands
    // and armour stands, lying in the world, and in a player's own inventory.
    internal static class CraftBackfill
    {
        /// <summary>
        /// This is stored as a flag in the world's StatsStore; once it is set, StatsSync never runs
        /// ScanWorld again for that world.
        /// </summary>
        internal const string WorldFlag = "crafted-backfill";

        // One flag per player, so that the same player returning changes nothing.
        internal static string PlayerFlag(long playerId)
        {
            return "crafted-backfill-player:" + playerId;
        }

        /// <summary>
        /// Both overloads are looked up once. When one is null, the kind of object it serves is
        /// skipped.
        /// </summary>
        private static readonly MethodInfo LoadFromZdo =
            AccessTools.Method(typeof(ItemDrop), "LoadFromZDO", new[] { typeof(ItemDrop.ItemData), typeof(ZDO) });

        private static readonly MethodInfo LoadSlotFromZdo =
            AccessTools.Method(typeof(ItemDrop), "LoadFromZDO", new[] { typeof(int), typeof(ItemDrop.ItemData), typeof(ZDO) });

        private static readonly int ItemsKey = "items".GetStableHashCode();
        private static readonly int ItemKey = "item".GetStableHashCode();

        /// <summary>
        /// Item stands and armour stands resolve item names through ObjectDB, so the scan waits
        /// until its item list is filled.
        /// </summary>
        internal static bool Ready => Backfill.Ready && ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0;

        // Walking the whole world is slow, so it is done once per world; each player's
        // inventory is counted once as well (ScanInventory).
        internal static void ScanWorld(StatsStore store)
        {
            IEnumerable objects = Backfill.WorldObjects();
            if (objects == null)
            {
                Plugin.Log.LogWarning("Could not read the world's objects; skipping the count of past crafts.");
                return;
            }
            int counted = 0;
            int unreadable = 0;
            foreach (object item in objects)
            {
                if (!(item is ZDO zdo))
                {
                    continue;
                }
                try
                {
                    // ScanObject returns how many items it credited, not how many units were in
                    // their stacks.
                    counted += ScanObject(store, zdo);
                }
                catch (Exception)
                {
                    unreadable++; // one odd object, not the whole world
                }
            }
            Plugin.Log.LogInfo($"Counted {counted} crafted items already in this world." + (unreadable > 0 ? $" {unreadable} objects could not be read and were skipped." : ""));
        }

        private static int ScanObject(StatsStore store, ZDO zdo)
        {
            int counted = 0;

            // A chest, a crafting station: everything it holds.
            string chestItems = zdo.GetString(ItemsKey, "");
            if (!string.IsNullOrEmpty(chestItems))
            {
                // A scratch inventory of 64 by 64 slots that holds whatever the container saved;
                // it is discarded after counting.
                var chest = new Inventory("BuildStats scan", null, 64, 64);
                chest.Load(new ZPackage(chestItems));
                foreach (ItemDrop.ItemData item in chest.GetAllItems())
                {
                    counted += Count(store, item);
                }
            }

            // An item lying in the world, a weapon or a trophy on a stand, a piece of armour on a stand.
            // It loads into a copy of its prefab's data rather than into the prefab itself, which is
            // shared by everyone in the game and must never be changed.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                return counted;
            }
            if (prefab.TryGetComponent(out ItemDrop itemDrop) && LoadFromZdo != null)
            {
                ItemDrop.ItemData copy = itemDrop.m_itemData.Clone();
                LoadFromZdo.Invoke(null, new object[] { copy, zdo });
                counted += Count(store, copy);
            }
            if (prefab.TryGetComponent(out ItemStand stand) && LoadFromZdo != null)
            {
                // The stand keeps only the item's name under "item". CountSaved finds that item's
                // prefab, and the loader reads the saved details into a copy of it.
                counted += CountSaved(store, zdo, zdo.GetString(ItemKey, ""), item => LoadFromZdo.Invoke(null, new object[] { item, zdo }));
            }
            if (prefab.TryGetComponent(out ArmorStand armorStand) && LoadSlotFromZdo != null && armorStand.m_slots != null)
            {
                for (int i = 0; i < armorStand.m_slots.Count; i++)
                {
                    // The index is copied so each lambda carries its own slot number rather than
                    // the shared loop variable.
                    int slot = i;
                    // Each slot's item name sits under a key made from its index; for example,
                    // slot 2 reads "2_item".
                    counted += CountSaved(store, zdo, zdo.GetString(slot + "_item", ""), item => LoadSlotFromZdo.Invoke(null, new object[] { slot, item, zdo }));
                }
            }
            return counted;
        }

        private static int CountSaved(StatsStore store, ZDO zdo, string itemName, Action<ItemDrop.ItemData> load)
        {
            // An empty name means the stand or slot holds nothing. Unknown names, and prefabs
            // without an ItemDrop, also count as zero.
            if (string.IsNullOrEmpty(itemName))
            {
                return 0;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (prefab == null || !prefab.TryGetComponent(out ItemDrop itemDrop))
            {
                return 0;
            }
            ItemDrop.ItemData copy = itemDrop.m_itemData.Clone();
            load(copy);
            return Count(store, copy);
        }

        internal static StatsStore ScanInventory(Player player)
        {
            // Always returns a store, empty when there is no player or inventory, so the caller
            // can serialise it without checks.
            var store = new StatsStore();
            Inventory inventory = player?.GetInventory();
            if (inventory == null)
            {
                return store;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Count(store, item);
            }
            return store;
        }

        private static int Count(StatsStore store, ItemDrop.ItemData item)
        {
            // Only items that carry a crafter were crafted by a player.
            if (item?.m_shared == null || item.m_crafterID == 0L)
            {
                return 0;
            }
            // Named crafters are keyed by name. Otherwise the key is "id:" plus the crafter id,
            // which StatsSync can later rename.
            string player = !string.IsNullOrEmpty(item.m_crafterName) ? item.m_crafterName : Backfill.IdPrefix + item.m_crafterID;
            // A stack of 20 adds 20, while a stack of 0 still adds 1.
            store.Add(player, Category.Crafted, Tracking.Group(item.m_shared.m_itemType.ToString()), Math.Max(1, item.m_stack));
            if (item.m_quality > 1)
            {
                // Quality counts upgrades past the first level, so a quality 3 item adds 2 here.
                store.Add(player, Category.Crafted, "Upgrades", item.m_quality - 1);
            }
            return 1;
        }
    }
}
