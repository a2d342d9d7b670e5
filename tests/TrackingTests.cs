/*
 * Checks single actions on a server without the mod. Placing a piece counts the piece and each
 * material. A craft counts its materials and the item's kind, and an upgrade counts materials
 * again and adds to Upgrades. Crafting with counting off, or without enough materials, counts
 * nothing, and an item type maps to a kind or keeps its own name.
 */
using Xunit;

namespace BuildStats.Tests
{
    // Joined to a server without the mod, the player's view is what it counted itself.
    public class TrackingTests : Game
    {
        [Fact]
        public void PlacingAPieceCountsThePieceAndItsMaterials()
        {
            Play("player 7 Astrid", "give Wood 5", "join Tracking", "place wall");

            Assert.Equal(1, Count("Astrid", Category.Built, "$wall"));
            // One wall costs two wood.
            Assert.Equal(2, Count("Astrid", Category.BuildMaterials, "$wood"));
        }

        [Fact]
        public void ACraftCountsItsMaterialsAndKindAndAnUpgradeCountsUpgrades()
        {
            Play("player 7 Astrid", "give Wood 6", "give Stone 2", "join Tracking", "craft Sword");

            // A sword costs three wood and one stone.
            Assert.Equal(3, Count("Astrid", Category.CraftMaterials, "$wood"));
            Assert.Equal(1, Count("Astrid", Category.CraftMaterials, "$stone"));
            Assert.Equal(1, Count("Astrid", Category.Crafted, "Weapons"));

            Play("upgrade Sword");

            // An upgrade costs the same wood again (3 + 3 = 6) and counts under Upgrades, so
            // Weapons stays at 1.
            Assert.Equal(6, Count("Astrid", Category.CraftMaterials, "$wood"));
            Assert.Equal(1, Count("Astrid", Category.Crafted, "Upgrades"));
            Assert.Equal(1, Count("Astrid", Category.Crafted, "Weapons"));
        }

        [Fact]
        public void WithCountCraftingOffACraftCountsNothing()
        {
            // The setting is static and shared by all tests, so finally restores it even when an
            // assertion fails.
            Plugin.CountCrafting.Value = false;
            try
            {
                Play("player 7 Astrid", "give Wood 3", "give Stone 1", "join Tracking", "craft Sword");

                // The craft itself still happens; only the counting is skipped.
                Assert.Equal(1, Player.m_localPlayer.GetInventory().CountItems("$sword"));
                Assert.True(StatsSync.View.IsEmpty);
            }
            finally
            {
                Plugin.CountCrafting.Value = true;
            }
        }

        [Fact]
        public void WithoutTheMaterialsNothingIsCounted()
        {
            // One wood is too little for both the wall and the sword.
            Play("player 7 Astrid", "give Wood 1", "join Tracking", "place wall", "craft Sword");

            Assert.True(StatsSync.View.IsEmpty);
        }

        [Fact]
        public void AnItemTypeIsCountedUnderItsKindOrItsOwnName()
        {
            Assert.Equal("Weapons", Tracking.Group("Bow"));
            // A type with no kind mapped is counted under its own name.
            Assert.Equal("Trophy", Tracking.Group("Trophy"));
        }
    }
}
