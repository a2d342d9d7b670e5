using HarmonyLib;

namespace BuildStats
{
    // Counting what the local player builds and crafts as it happens. What stood before the mod
    // ran is counted by Backfill and CraftBackfill, under the same tokens.
    [HarmonyPatch]
    internal static class Tracking
    {
        // The kind a crafted item is counted under in the Crafted tab, after the kinds the
        // CountCrafting setting names. Any other type keeps its own name.
        internal static string Group(string itemType)
        {
            switch (itemType)
            {
                case "Tool":
                case "Torch":
                    return "Tools";
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "Bow":
                    return "Weapons";
                case "Shield":
                case "Helmet":
                case "Chest":
                case "Legs":
                case "Shoulder":
                case "Hands":
                    return "Armor";
                case "Consumable":
                    return "Food";
                case "Ammo":
                    return "Ammunition";
                default:
                    return itemType;
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        private static void CountPlaced(Player __instance, Piece piece, bool __result)
        {
            // A placement the game refused (no materials, a blocked spot) built nothing.
            if (!__result || __instance != Player.m_localPlayer)
            {
                return;
            }
            StatsSync.Record(Category.Built, piece.m_name, 1);
            foreach (Piece.Requirement material in piece.m_resources)
            {
                if (material?.m_resItem != null)
                {
                    StatsSync.Record(Category.BuildMaterials, material.m_resItem.m_itemData.m_shared.m_name, material.m_amount);
                }
            }
        }

        // What a craft is about to make, noted before the game changes the inventory.
        private sealed class Craft
        {
            internal Recipe Recipe;
            internal ItemDrop.ItemData Upgrade;
            internal int Before;
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        private static void NoteCraft(InventoryGui __instance, Player player, out Craft __state)
        {
            __state = null;
            Recipe recipe = __instance.m_craftRecipe;
            if (!Plugin.CountCrafting.Value || recipe?.m_item == null || player == null)
            {
                return;
            }
            ItemDrop.ItemData upgrade = __instance.m_craftUpgradeItem;
            __state = new Craft
            {
                Recipe = recipe,
                Upgrade = upgrade,
                Before = upgrade != null ? upgrade.m_quality : player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name),
            };
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix]
        private static void CountCraft(Player player, Craft __state)
        {
            if (__state == null)
            {
                return;
            }
            // A craft the game refused (no materials, no room) made nothing and took nothing.
            ItemDrop.ItemData made = __state.Recipe.m_item.m_itemData;
            int after = __state.Upgrade != null ? __state.Upgrade.m_quality : player.GetInventory().CountItems(made.m_shared.m_name);
            if (after <= __state.Before)
            {
                return;
            }
            // An upgrade takes the materials of the quality it reached; a new item is of quality 1.
            int quality = __state.Upgrade != null ? after : 1;
            foreach (Piece.Requirement material in __state.Recipe.m_resources)
            {
                if (material?.m_resItem != null)
                {
                    StatsSync.Record(Category.CraftMaterials, material.m_resItem.m_itemData.m_shared.m_name, material.GetAmount(quality));
                }
            }
            if (__state.Upgrade != null)
            {
                StatsSync.Record(Category.Crafted, "Upgrades", 1);
            }
            else
            {
                StatsSync.Record(Category.Crafted, Group(made.m_shared.m_itemType.ToString()), after - __state.Before);
            }
        }
    }
}
