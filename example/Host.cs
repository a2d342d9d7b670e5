/*
 * Runs the plug-in inside a scripted game: the constructor sets up the scene, the item database
 * and the world's objects, registers two stand prefabs, and starts the plug-in once per process
 * with Awake. Run takes one command line at a time. Setup commands add items, pieces, recipes,
 * players and world objects, game commands call the game's own methods, and input commands press a
 * key, scroll, click or type and then run a frame. Frame sends Update and OnGUI to the plug-in by
 * name around the game's updates, and keeps what the last repaint drew for the show command.
 * Commands share the game's static instances, so order matters: an item comes before the pieces
 * and recipes that use it, a player before give, place or craft, and host or join before peer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BuildStats.Example
{
    // Does the host's part for the plug-in: BepInEx creates it, Unity calls its messages by name
    // every frame, and the game (the stand-in in stubs/) is set up and played by commands.
    public sealed class Host
    {
        /// <summary>
        /// Seconds per simulated frame. Both the clock and the wait command step by this amount.
        /// </summary>
        private const float FrameTime = 0.1f;

        // BepInEx loads a plug-in once per process: patching the game twice would count twice.
        private static Plugin _plugin;

        private readonly TextWriter _output;
        /// <summary>
        /// Keyed by the item's prefab name as given to the recipe command. A second recipe for the
        /// same item replaces the first.
        /// </summary>
        private readonly Dictionary<string, Recipe> _recipes = new Dictionary<string, Recipe>();
        private readonly Menu _menu = new Menu();
        private readonly GameCamera _camera = new GameCamera();
        private readonly PlayerController _controller = new PlayerController();
        /// <summary>
        /// Reused by craft and upgrade, which overwrite its recipe and upgrade item on every
        /// command.
        /// </summary>
        private readonly InventoryGui _crafting = new InventoryGui();
        /// <summary>
        /// Set only by Frame from the latest TakeInput calls, and false until a frame has run.
        /// </summary>
        private bool _playerInput;
        private bool _cameraInput;
        /// <summary>
        /// The lines drawn by the last Repaint pass, and empty before the first frame; show prints
        /// them.
        /// </summary>
        private string[] _drawn = Array.Empty<string>();

        public Host(TextWriter output)
        {
            _output = output;
            // The results are dropped: the code below reaches these objects only through
            // ZNetScene.instance, ObjectDB.instance and ZDOMan.instance.
            new ZNetScene();
            new ObjectDB();
            new ZDOMan();
            // Registered before any command, so object itemstand and object armorstand find their
            // prefabs. The armor stand's single slot is the slot 0 that PutInWorld fills.
            Prefab("itemstand").AddComponent<ItemStand>();
            Prefab("armorstand").AddComponent<ArmorStand>().m_slots.Add(new ArmorStand.ArmorStandSlot());
            // _plugin is static, so every later Host in the process reuses the first plug-in and
            // never sends Awake again.
            if (_plugin == null)
            {
                _plugin = new Plugin();
                Send("Awake");
            }
        }

        public bool HasQuit { get; private set; }

        public void Run(string line)
        {
            // Text after the first '#' is dropped, so "wait 1 # settle" runs as "wait 1". A blank
            // or comment-only line leaves no words, FirstOrDefault gives null, and the null case
            // does nothing.
            line = line.Split('#')[0].Trim();
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The text after the command word with its inner spaces kept, so "click Resources
            // used" gives "Resources used". A bare command gives "".
            string rest = a.Length > 0 ? line.Substring(a[0].Length).Trim() : "";
            // Read once per command. give, place, craft and upgrade use the player from an earlier
            // player command, and with none they fail with a NullReferenceException.
            Player me = Player.m_localPlayer;
            switch (a.FirstOrDefault())
            {
                case null:
                    break;
                case "item":
                    // item PREFAB NAME TYPE. TYPE is parsed ignoring case, and an unknown one
                    // throws. Adding the object to m_items is what lets Item find it later by
                    // name.
                    ItemDrop item = Prefab(a[1]).AddComponent<ItemDrop>();
                    item.m_itemData.m_shared.m_name = a[2];
                    item.m_itemData.m_shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(a[3], true);
                    // Points the data back at its own prefab, which is how upgrade finds an
                    // inventory item by prefab name.
                    item.m_itemData.m_dropPrefab = item.gameObject;
                    ObjectDB.instance.m_items.Add(item.gameObject);
                    break;
                case "piece":
                    Piece piece = Prefab(a[1]).AddComponent<Piece>();
                    piece.m_name = a[2];
                    piece.m_resources = Materials(a.Skip(3));
                    break;
                case "recipe":
                    // m_item is looked up now, so the item must already be defined. Each material
                    // is an ITEM:AMOUNT word.
                    _recipes[a[1]] = new Recipe { m_item = Item(a[1]), m_amount = int.Parse(a[2]), m_resources = Materials(a.Skip(3)) };
                    break;
                case "built":
                    // built CREATOR PREFAB [NAME], for example "built 200 wall Bjorn". Without a
                    // fourth word only the creator's id is set.
                    ZDO built = InWorld(a[2]);
                    built.Set("creator", long.Parse(a[1]));
                    if (a.Length > 3)
                    {
                        built.Set("creatorName", a[3]);
                    }
                    break;
                case "object":
                    // object PLACE ITEM CRAFTERID CRAFTERNAME [QUALITY], with quality 1 when left
                    // out. For example, "object itemstand Sword 100 Bjorn 3" puts a quality 3
                    // sword crafted by 100 on a stand.
                    PutInWorld(a[1], a[2], Made(a[2], 1, long.Parse(a[3]), a[4], a.Length > 5 ? int.Parse(a[5]) : 1));
                    break;
                case "player":
                    // Replaces the local player, so a new player starts with a new inventory.
                    Player.m_localPlayer = new Player(long.Parse(a[1]), a[2]);
                    break;
                case "give":
                    // The crafter is used only when both id and name are given. "give Sword 1 7
                    // Astrid" sets them, while "give Wood 5 7" leaves crafter 0 and an empty name.
                    me.GetInventory().AddItem(Made(a[1], int.Parse(a[2]), a.Length > 4 ? long.Parse(a[3]) : 0L, a.Length > 4 ? a[4] : "", 1));
                    break;
                case "peer":
                    // A character object in the world carries the peer's id and name. The peer
                    // list belongs to ZNet.instance, so host or join must come first.
                    ZDO character = InWorld("Player");
                    character.Set("playerID", long.Parse(a[1]));
                    character.Set("playerName", a[2]);
                    ZNet.instance.GetPeers().Add(new ZNetPeer { m_characterID = character.m_uid });
                    break;
                case "host":
                case "join":
                    // Both commands make a world named by the second word; the flag is true only
                    // for host.
                    new ZNet(a[1], a[0] == "host").Awake();
                    break;
                case "place":
                    me.PlacePiece(ZNetScene.instance.GetPrefab(a[1]).GetComponent<Piece>());
                    break;
                case "craft":
                case "upgrade":
                    // An unknown recipe throws KeyNotFoundException. upgrade takes the first
                    // inventory item with that prefab name, and First throws when there is none.
                    _crafting.m_craftRecipe = _recipes[a[1]];
                    _crafting.m_craftUpgradeItem = a[0] == "upgrade" ? me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == a[1]) : null;
                    _crafting.DoCrafting(me);
                    break;
                case "key":
                    // The key is held for exactly one frame: Frame's last step, EndFrame, releases
                    // it.
                    Input.Press(Enum.Parse<KeyCode>(a[1], true));
                    Frame(false);
                    break;
                case "scroll":
                    // Parsed with the invariant culture, so "0.5" reads the same on every machine.
                    Input.Scroll(float.Parse(a[1], CultureInfo.InvariantCulture));
                    Frame(false);
                    break;
                case "click":
                    // click and type run a frame with a GUI input pass between the layouts.
                    GUI.Click(rest);
                    Frame(true);
                    break;
                case "type":
                    GUI.Type(rest);
                    Frame(true);
                    break;
                case "wait":
                    // Seconds become whole frames of FrameTime: "wait 3" runs 30 frames and "wait
                    // 0.04" none. "wait 0.25" gives 2.5, which Math.Round takes to the even 2.
                    for (int i = (int)Math.Round(double.Parse(a[1], CultureInfo.InvariantCulture) / FrameTime); i > 0; i--)
                    {
                        Frame(false);
                    }
                    break;
                case "show":
                    // Before any frame only the status line is printed. A camera distance of 4
                    // shows as "4" and 2.5 as "2.5".
                    foreach (string drawn in _drawn)
                    {
                        _output.WriteLine(drawn);
                    }
                    _output.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "player input: {0}, camera input: {1}, pointer: {2}, menu: {3}, camera distance: {4:0.#}",
                        YesNo(_playerInput), YesNo(_cameraInput), Cursor.lockState == CursorLockMode.None ? "free" : "locked",
                        Menu.IsVisible() ? "open" : "closed", _camera.m_distance));
                    break;
                case "leave":
                    LeaveWorld();
                    break;
                case "quit":
                    // Quitting follows Unity's order: OnApplicationQuit, then the world closes,
                    // then OnDestroy.
                    Send("OnApplicationQuit");
                    LeaveWorld();
                    Send("OnDestroy");
                    HasQuit = true;
                    break;
                default:
                    // An unknown command word stops the script with an exception.
                    throw new ArgumentException("unknown command");
            }
        }

        // One frame: Update, the game's own updates, then OnGUI for layout and repaint. A click
        // or typing is an input event of its own, followed by a new layout, as in Unity.
        private void Frame(bool guiInput)
        {
            // The clock moves before Update, so the plug-in sees 0.1 seconds more on every frame.
            Time.realtimeSinceStartup += FrameTime;
            Send("Update");
            _menu.Update();
            _camera.UpdateCamera();
            _camera.UpdateMouseCapture();
            // With no local player the player takes no input.
            _playerInput = Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
            _cameraInput = _controller.TakeInput();
            // Layout always comes first. An input pass adds MouseUp and then a second Layout, so
            // the Repaint that follows draws the state after the click or typing.
            Gui(EventType.Layout);
            if (guiInput)
            {
                Gui(EventType.MouseUp);
                Gui(EventType.Layout);
            }
            Gui(EventType.Repaint);
            // ToArray keeps its own copy, so what show prints is the last Repaint's output.
            _drawn = GUI.Drawn.ToArray();
            // Cleared last, so Update and every GUI pass of this frame see the same key press and
            // scroll.
            Input.EndFrame();
        }

        private void Gui(EventType type)
        {
            GUI.BeginPass(type);
            Send("OnGUI");
        }

        // Unity calls a plug-in's messages by name, private as they are.
        private static void Send(string message)
        {
            // The flags find only non-public instance methods, so a message the plug-in declares
            // public would not be found.
            typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);
        }

        // The character logs out and the world closes; the next world starts empty.
        private static void LeaveWorld()
        {
            // The null check lets leave or quit run before any host or join.
            ZNet.instance?.OnDestroy();
            Player.m_localPlayer = null;
            // A new object manager, so objects from built and object commands do not carry over
            // into the next world.
            new ZDOMan();
        }

        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>
        /// Throws when no item of that name was added, or when its prefab has no ItemDrop.
        /// </summary>
        private static ItemDrop Item(string name) =>
            ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? throw new ArgumentException("no item " + name);

        // ITEM:AMOUNT, the same amount again for each level of an upgrade.
        private static Piece.Requirement[] Materials(IEnumerable<string> materials) =>
            materials.Select(m => m.Split(':')).Select(m => new Piece.Requirement
            {
                m_resItem = Item(m[0]),
                m_amount = int.Parse(m[1]),
                m_amountPerLevel = int.Parse(m[1]),
            }).ToArray();

        private static ItemDrop.ItemData Made(string name, int stack, long crafterID, string crafterName, int quality)
        {
            // Stack, crafter and quality are set on what Clone returns, not on the prefab's data.
            ItemDrop.ItemData item = Item(name).m_itemData.Clone();
            item.m_stack = stack;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_quality = quality;
            return item;
        }

        /// <summary>
        /// Creates a new world object for the prefab named, keyed by GetStableHashCode of the name.
        /// </summary>
        private static ZDO InWorld(string prefab) => ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode());

        // A crafted item left in the world: in a chest, on a stand, or lying on the ground.
        private static void PutInWorld(string where, string name, ItemDrop.ItemData item)
        {
            switch (where)
            {
                case "chest":
                    // The sword goes into an 8 by 4 inventory, which is saved into a package and
                    // stored as base64 under "items" on the chest's object.
                    var chest = new Inventory(where, null, 8, 4);
                    chest.AddItem(item);
                    var pkg = new ZPackage();
                    chest.Save(pkg);
                    InWorld(where).Set("items", pkg.GetBase64());
                    break;
                case "itemstand":
                    ZDO stand = InWorld(where);
                    // The stand's object holds both the item's name and the item's data.
                    stand.Set("item", name);
                    ItemDrop.SaveToZDO(item, stand);
                    break;
                case "armorstand":
                    ZDO armorStand = InWorld(where);
                    armorStand.Set("0_item", name);
                    // Slot 0 matches the single slot given to the armor stand in the constructor.
                    ItemDrop.SaveToZDO(0, item, armorStand);
                    break;
                case "dropped":
                    // A dropped item is a world object of the item's own prefab, with no container
                    // around it.
                    ItemDrop.SaveToZDO(item, InWorld(name));
                    break;
                default:
                    throw new ArgumentException("no such place " + where);
            }
        }

        private static string YesNo(bool value) => value ? "yes" : "no";
    }
}
