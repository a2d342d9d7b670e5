/*
 * Plays whole sessions through Play and checks what the plug-in loads, counts and saves. The tests
 * cover the default settings and patched methods, the server keeping a world's totals across a
 * reopen, builders first known only by id and named later, crafts found in the world counted once,
 * and the fallback to the player's own counts when the server lacks the mod. Send stands in for
 * another player's game by routing an RPC whose package starts with a protocol number.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BuildStats.Tests
{
    public class JobTests : Game
    {
        [Fact]
        public void TheLoaderStartsThePlugin()
        {
            // These are the defaults, so the test holds only while no config file overrides them.
            Assert.Equal(KeyCode.F7, Plugin.ToggleKey.Value);
            Assert.True(Plugin.CountCrafting.Value);
            // Adding or removing a patch on the game means changing this sorted list.
            Assert.Equal(
                new[] { "GameCamera.UpdateCamera", "GameCamera.UpdateMouseCapture", "InventoryGui.DoCrafting", "Menu.Update",
                        "Player.PlacePiece", "Player.TakeInput", "PlayerController.TakeInput", "ZNet.Awake", "ZNet.OnDestroy" },
                Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
            Assert.Contains("BuildStats 1.2.0 loaded", Log.ToString());
        }

        [Fact]
        public void TheServerKeepsTheWorldsTotals()
        {
            // The wall built by creator 100 exists before the world opens, and wait 1 gives ten
            // frames for the plug-in to learn the server has the mod.
            Play("built 100 wall", "player 7 Astrid", "give Wood 2", "host Kept", "wait 1");
            Assert.True(StatsSync.ServerHasMod);

            Play("place wall", "wait 3");
            Assert.Equal(1, Count("Astrid", Category.Built, "$wall"));
            // The wall already in the world is counted under its creator's id, since no name is
            // known for 100.
            Assert.Equal(1, Count("id:100", Category.Built, "$wall"));

            // A player of another protocol is not understood, and not counted.
            Send("BuildStats_Add", 1, pkg => OneWall("Bjorn").Write(pkg));
            Play("wait 3");
            Assert.Equal(0, Count("Bjorn", Category.Built, "$wall"));
            Send("BuildStats_Add", 2, pkg => OneWall("Bjorn").Write(pkg));
            Play("wait 3");
            Assert.Equal(1, Count("Bjorn", Category.Built, "$wall"));

            // Reopening the same world with the same wall in it reads the saved totals back rather
            // than counting the wall again.
            Play("leave", "built 100 wall", "player 7 Astrid", "host Kept", "wait 1");
            Assert.Equal(1, Count("Astrid", Category.Built, "$wall"));
            Assert.Equal(1, Count("id:100", Category.Built, "$wall"));
        }

        [Fact]
        public void BuildersOfANewWorldAreCountedByIdThenNamed()
        {
            // Creators 100 and 300 have no name and show as ids, while 200 is named Bjorn by its
            // creatorName.
            Play("built 100 wall", "built 200 wall Bjorn", "built 300 wall", "host Named", "wait 1");
            Assert.Equal(new[] { "Bjorn", "id:100", "id:300" }, Saved("Named").Players);

            // A protocol 2 Hello pairs id 300 with Dagny, and the peer's character object names
            // 100 as Carl, who then holds 100's wall.
            Send("BuildStats_Hello", 2, pkg => { pkg.Write(300L); pkg.Write("Dagny"); });
            Play("peer 100 Carl", "wait 10", "leave");
            Assert.Equal(new[] { "Bjorn", "Carl", "Dagny" }, Saved("Named").Players);
            Assert.Equal(1, Saved("Named").Get("Carl", Category.Built, "$wall"));
        }

        [Fact]
        public void PastCraftsAreCountedOncePerWorldAndOncePerAccount()
        {
            // Bjorn's two swords lie in a chest and on a stand at quality 3, which is two upgrades
            // above quality 1. Carl's sword is on an armor stand, Dagny's on the ground, and
            // Astrid's in her inventory.
            string[] session =
            {
                "object chest Sword 100 Bjorn", "object itemstand Sword 100 Bjorn 3", "object armorstand Sword 200 Carl",
                "object dropped Sword 300 Dagny", "player 7 Astrid", "give Sword 1 7 Astrid", "give Wood 5", "host Crafts", "wait 1", "leave",
            };
            // The second visit replays the same session on the same world, and the totals must not
            // grow.
            for (int visit = 0; visit < 2; visit++)
            {
                Play(session);
                StatsStore saved = Saved("Crafts");
                Assert.Equal(2, saved.Get("Bjorn", Category.Crafted, "Weapons"));
                Assert.Equal(2, saved.Get("Bjorn", Category.Crafted, "Upgrades"));
                Assert.Equal(1, saved.Get("Carl", Category.Crafted, "Weapons"));
                Assert.Equal(1, saved.Get("Dagny", Category.Crafted, "Weapons"));
                Assert.Equal(1, saved.Get("Astrid", Category.Crafted, "Weapons"));
                Assert.Equal(new[] { "Astrid", "Bjorn", "Carl", "Dagny" }, saved.Players);
            }
        }

        [Fact]
        public void WithoutTheModOnTheServerThePlayerSeesItsOwnCounts()
        {
            // On a server without the mod, the window first shows the waiting message.
            Play("player 7 Astrid", "give Wood 2", "join Plain", "wait 1", "key F7");
            Assert.Contains("Getting stats from the server...", Play("show"));

            // After 150 frames the window gives up on the server and shows the player's own
            // placements.
            string shown = Play("place wall", "wait 15", "show");
            Assert.Contains("The server doesn't run BuildStats: showing only your builds this session.", shown);
            Assert.Contains("$wall | 1", shown);
        }

        private static StatsStore OneWall(string player)
        {
            var store = new StatsStore();
            store.Add(player, Category.Built, "$wall", 1);
            return store;
        }

        // As another player's game would send it to the server.
        private static void Send(string rpc, int protocol, System.Action<ZPackage> write)
        {
            // The protocol number goes first, then the payload, sent to target 0.
            var pkg = new ZPackage();
            pkg.Write(protocol);
            write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, pkg);
        }
    }
}
