/*
 * Keeps one set of totals per world on the server and mirrors it to every player. Each client's
 * Tick introduces the player, sends its inventory's past crafts once, and flushes the additions
 * collected by Record every two seconds. The server merges these into _world, renames id-keyed
 * builders when names turn up, broadcasts a full snapshot when anything changed and saves the
 * world file at most once a minute. Patches on ZNet.Awake and ZNet.OnDestroy register the RPC
 * handlers and reset all session state, so every connection starts clean. A listen host runs both
 * halves in the same Tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BuildStats
{
    // One RPC travels in one direction (caller to server), and the server
    // sends its answer as a routed RPC aimed at the peer that called.
    //
    //   BuildStats_Hello     client  -> server   protocol, player id, name
    //   BuildStats_Add       client  -> server   protocol, then one delta
    //   BuildStats_Sync      server  -> client   protocol, then one snapshot
    //   BuildStats_Scan      client  -> server   protocol, player id, then the past crafts
    //                                            found in that player's inventory, counted once
    //
    // A client whose server does not have the mod simply never hears back, and
    // then shows what it has counted on its own this session.
    [HarmonyPatch]
    internal static class StatsSync
    {
        /// <summary>
        /// Every package starts with this number; a handler that reads a different one drops the
        /// whole package.
        /// </summary>
        private const int Protocol = 2;

        private const string RpcHello = "BuildStats_Hello";
        private const string RpcAdd = "BuildStats_Add";
        private const string RpcSync = "BuildStats_Sync";
        private const string RpcScan = "BuildStats_Scan";

        /// <summary>
        /// Target id 0 is the routed-RPC address for all peers.
        /// </summary>
        private const long Everybody = 0L;
        private const float SendInterval = 2f;
        private const float BroadcastInterval = 2f;
        private const float SaveInterval = 60f;

        // How long a player keeps introducing itself before giving up on the server.
        private const float ServerAnswerTimeout = 15f;
        private const float HelloRetry = 5f;

        /// <summary>
        /// This private method is found by name. If it is missing, ServerPeerId throws, and
        /// Plugin.Update logs that once.
        /// </summary>
        private static readonly MethodInfo GetServerPeerIdMethod =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        private static long ServerPeerId(ZRoutedRpc rpc) => (long)GetServerPeerIdMethod.Invoke(rpc, null);

        /// <summary>
        /// Pending holds additions not yet sent and is cleared on each send. Session keeps
        /// everything this player recorded since joining, for when the server never answers.
        /// </summary>
        private static readonly StatsStore Pending = new StatsStore();
        private static readonly StatsStore Session = new StatsStore();
        /// <summary>
        /// Each snapshot from the server replaces this store wholesale rather than being merged
        /// into it.
        /// </summary>
        private static StatsStore _fromServer = new StatsStore();

        private static float _lastHello;
        /// <summary>
        /// Stays negative until the first hello is sent; the ServerAnswerTimeout window runs from
        /// that moment.
        /// </summary>
        private static float _helloSentAt = -1f;
        private static float _lastSend;
        private static bool _serverHasMod;
        private static bool _inventorySent;

        // What the server keeps for the world it runs, saved to a file per world.
        private static StatsStore _world;
        private static string _worldPath;
        private static float _lastSave;

        private static bool _changed;
        private static bool _unsaved;
        private static float _lastBroadcast;

        // Online players are checked now and then, to name builders the world knows only by a number.
        private static float _lastOnlineCheck;
        private const float OnlineCheckInterval = 10f;

        // The server's totals once it has answered, otherwise what this player counted this session.
        internal static StatsStore View => ServerHasMod ? _fromServer : Session;

        /// <summary>
        /// True only during the first 15 seconds after the first hello, while no snapshot has
        /// arrived.
        /// </summary>
        internal static bool Waiting => !_serverHasMod && _helloSentAt >= 0f
            && Time.realtimeSinceStartup - _helloSentAt < ServerAnswerTimeout;

        internal static bool ServerHasMod { get { return _serverHasMod; } }

        internal static void Record(Category category, string token, int amount)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }
            string player = Player.m_localPlayer.GetPlayerName();
            // Counts are recorded under the display name, not the account id.
            Pending.Add(player, category, token, amount);
            Session.Add(player, category, token, amount);
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void RegisterRpcs()
        {
            Guard.Run("setting up stats sync", Register);
        }

        private static void Register()
        {
            // State is cleared before registering, so nothing from an earlier connection carries
            // over.
            ResetSession();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                // Without the routed RPC system, no handlers are registered for this connection.
                return;
            }
            // Each handler runs inside Guard, so a bad package is dropped and logged once per
            // handler.
            rpc.Register<ZPackage>(RpcHello, (long from, ZPackage pkg) => Guard.Run("answering a player", () => OnHello(from, pkg)));
            rpc.Register<ZPackage>(RpcAdd, (long from, ZPackage pkg) => Guard.Run("adding stats from a player", () => OnAdd(from, pkg)));
            rpc.Register<ZPackage>(RpcSync, (long from, ZPackage pkg) => Guard.Run("reading stats from the server", () => OnSync(from, pkg)));
            rpc.Register<ZPackage>(RpcScan, (long from, ZPackage pkg) => Guard.Run("adding a player's past crafts", () => OnScan(from, pkg)));
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        private static void OnLeave()
        {
            Guard.Run("saving stats on leaving", () =>
            {
                // Saving must happen before the reset, which drops _world and its path.
                SaveNow();
                ResetSession();
            });
        }

        private static void ResetSession()
        {
            Pending.Clear();
            Session.Clear();
            _fromServer = new StatsStore();
            _helloSentAt = -1f;
            _serverHasMod = false;
            _inventorySent = false;
            _world = null;
            _worldPath = null;
            _changed = _unsaved = false;
        }

        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (net == null || rpc == null)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;

            if (net.IsServer())
            {
                // This can return without a world while a first-seen world's objects are not yet
                // readable; the steps below then check _world again.
                EnsureWorldLoaded();
                // The crafts already in the world are counted once, as soon as the item database is there.
                if (_world != null && !_world.HasFlag(CraftBackfill.WorldFlag) && CraftBackfill.Ready)
                {
                    // The flag is set before scanning, so a scan that throws is not retried on
                    // later frames.
                    _world.SetFlag(CraftBackfill.WorldFlag);
                    Guard.Run("counting past crafts in the world", () => CraftBackfill.ScanWorld(_world));
                    _changed = _unsaved = true;
                    // Saved at once, so the flag reaches disk together with the counts it guards.
                    SaveNow();
                }
                if (_changed && now - _lastBroadcast >= BroadcastInterval)
                {
                    // Changes made within two seconds of a broadcast are gathered into the next
                    // one.
                    _changed = false;
                    _lastBroadcast = now;
                    rpc.InvokeRoutedRPC(Everybody, RpcSync, Snapshot());
                }
                if (_unsaved && now - _lastSave >= SaveInterval)
                {
                    SaveNow();
                }
                if (_world != null && now - _lastOnlineCheck >= OnlineCheckInterval)
                {
                    _lastOnlineCheck = now;
                    Guard.Run("finding names of online players", () => NameUnknowns(NameFinder.FromOnlinePlayers()));
                }
            }

            Player me = Player.m_localPlayer;
            // A dedicated server has no local player and stops here. A client waits until its
            // player has both an id and a name.
            if (me == null || me.GetPlayerID() == 0 || string.IsNullOrEmpty(me.GetPlayerName()))
            {
                return;
            }

            // Introduce ourselves again every few seconds until the server answers,
            // in case we joined before its RPCs were registered.
            if (_helloSentAt < 0f || (!_serverHasMod && now - _lastHello >= HelloRetry && now - _helloSentAt < ServerAnswerTimeout))
            {
                if (_helloSentAt < 0f) _helloSentAt = now;
                // Example: the first hello goes out at 100 s, with retries at about 105 and 110.
                // By 115 the window has closed, so about three are sent.
                _lastHello = now;
                var pkg = new ZPackage();
                pkg.Write(Protocol);
                pkg.Write(Player.m_localPlayer.GetPlayerID());
                pkg.Write(Player.m_localPlayer.GetPlayerName());
                rpc.InvokeRoutedRPC(ServerPeerId(rpc), RpcHello, pkg);
            }

            // Once the server has answered, the crafts in this player's inventory are sent once;
            // the server counts them once per player.
            if (_serverHasMod && !_inventorySent)
            {
                // Marked as sent before sending, so a failure is not retried; the server also
                // ignores a second scan for the same id.
                _inventorySent = true;
                Guard.Run("counting past crafts in your inventory", () =>
                {
                    var pkg = new ZPackage();
                    pkg.Write(Protocol);
                    pkg.Write(me.GetPlayerID());
                    CraftBackfill.ScanInventory(me).Write(pkg);
                    rpc.InvokeRoutedRPC(ServerPeerId(rpc), RpcScan, pkg);
                });
            }

            if (_serverHasMod && !Pending.IsEmpty && now - _lastSend >= SendInterval)
            {
                _lastSend = now;
                var pkg = new ZPackage();
                pkg.Write(Protocol);
                // Pending is emptied once written, so each addition travels once; Session still
                // holds it.
                Pending.Write(pkg);
                Pending.Clear();
                rpc.InvokeRoutedRPC(ServerPeerId(rpc), RpcAdd, pkg);
            }
        }

        private static void EnsureWorldLoaded()
        {
            if (_world != null)
            {
                return;
            }
            // The world loads only once this succeeds. It returns early while there is no world
            // name or a new world's objects are not ready, and Tick and every handler call it
            // again.
            string worldName = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(worldName))
            {
                return;
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Characters not allowed in file names become underscores; for example, "My:World"
                // on Windows gives "My_World".
                worldName = worldName.Replace(c, '_');
            }
            string path = Path.Combine(Path.Combine(Paths.ConfigPath, "BuildStats"), worldName + ".tsv");
            // A missing file marks the world as seen for the first time, and that decides whether
            // builds are backfilled.
            bool fresh = !File.Exists(path);

            // A world seen for the first time waits until its objects can be read, to count the builds that stand.
            if (fresh && !Backfill.Ready)
            {
                return;
            }
            _worldPath = path;
            try
            {
                _world = StatsStore.Load(_worldPath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not read {_worldPath}; starting with empty stats. {e.Message}");
                // An unreadable file leaves the world with empty stats, and those empty stats
                // overwrite the file at the next save.
                _world = new StatsStore();
            }
            _lastSave = Time.realtimeSinceStartup;
            if (fresh)
            {
                Guard.Run("counting existing builds", () => Backfill.Run(_world));
                _changed = _unsaved = true;
            }
            // Builders known only by a number are matched against names the world still knows.
            Guard.Run("finding names in the world", () => NameUnknowns(NameFinder.FromWorld()));
            // Writes only when the backfill or a rename left something unsaved.
            SaveNow();
        }

        private static void NameUnknowns(Dictionary<long, string> names)
        {
            if (_world == null || names.Count == 0)
            {
                return;
            }
            int renamed = 0;
            // Copied to a list first, because Rename changes the player table during the loop.
            foreach (string player in _world.Players.ToList())
            {
                // Only keys of the form "id:" plus a number, such as "id:123", are candidates for
                // renaming.
                if (!player.StartsWith(Backfill.IdPrefix) || !long.TryParse(player.Substring(Backfill.IdPrefix.Length), out long id))
                {
                    continue;
                }
                if (names.TryGetValue(id, out string name) && _world.Rename(player, name))
                {
                    renamed++;
                }
            }
            if (renamed > 0)
            {
                // Players only send additions, so every player is sent a full snapshot again for their totals to correct.
                _changed = _unsaved = true;
                Plugin.Log.LogInfo($"Named {renamed} builder(s) from the world.");
            }
        }

        private static ZPackage Snapshot()
        {
            var pkg = new ZPackage();
            pkg.Write(Protocol);
            _world.Write(pkg);
            return pkg;
        }

        // Server side: a player introduces itself; builds counted under its account id move
        // to its name, and it gets the current totals back.
        private static void OnHello(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            EnsureWorldLoaded();
            if (_world == null || pkg.ReadInt() != Protocol)
            {
                return;
            }
            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();
            // Builds counted as "id:42" move to the name this player sends along with id 42.
            if (!string.IsNullOrEmpty(playerName) && _world.Rename(Backfill.IdPrefix + playerId, playerName))
            {
                _changed = _unsaved = true;
            }
            // Only the caller gets this snapshot; other players hear of a rename at the next
            // broadcast.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSync, Snapshot());
        }

        private static void OnAdd(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            EnsureWorldLoaded();
            if (_world == null || pkg.ReadInt() != Protocol)
            {
                return;
            }
            // The delta is merged rather than replacing anything, so several players' sends add
            // up.
            _world.AddAll(StatsStore.Read(pkg));
            _changed = _unsaved = true;
        }

        // Counted once per account, so that the same inventory sent again is not counted again.
        private static void OnScan(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            EnsureWorldLoaded();
            if (_world == null || pkg.ReadInt() != Protocol)
            {
                return;
            }
            // Keyed by the id the client sends; a repeat scan for that id is dropped without
            // reading the rest.
            string flag = CraftBackfill.PlayerFlag(pkg.ReadLong());
            if (_world.HasFlag(flag))
            {
                return;
            }
            _world.SetFlag(flag);
            _world.AddAll(StatsStore.Read(pkg));
            _changed = _unsaved = true;
        }

        internal static void SaveNow()
        {
            if (_world == null || !_unsaved)
            {
                return;
            }
            try
            {
                _world.Save(_worldPath);
                // Only a successful write clears _unsaved, but _lastSave below is advanced either
                // way.
                _unsaved = false;
            }
            catch (Exception e)
            {
                // Left unsaved, so it is tried again on the next interval.
                Plugin.Log.LogError($"Could not save {_worldPath}: {e.Message}");
            }
            _lastSave = Time.realtimeSinceStartup;
        }

        // Client side: the server's totals.
        private static void OnSync(long sender, ZPackage pkg)
        {
            // A dedicated server has no one to show totals to, so it ignores snapshots.
            if (ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                return;
            }
            if (pkg.ReadInt() != Protocol)
            {
                return;
            }
            _fromServer = StatsStore.Read(pkg);
            // The first snapshot switches View from Session to the server's totals and stops the
            // hello retries.
            _serverHasMod = true;
        }
    }
}
