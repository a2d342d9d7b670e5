// Stand-in for the game's player, crafting station, camera, menu and text input, which are not on
// this machine. Placing a piece and crafting take the materials from the player's inventory, and
// do nothing when it lacks them. The methods the plug-in hooks are not inlined, so calls reach
// the hooks.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private readonly long _playerID;
    private readonly string _playerName;

    public Player(long playerID, string playerName)
    {
        _playerID = playerID;
        _playerName = playerName;
    }

    public long GetPlayerID() => _playerID;

    public string GetPlayerName() => _playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible();

    // The piece goes into the world with this player as its creator.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece.m_resources, 1))
        {
            return false;
        }
        ConsumeResources(piece.m_resources, 1);
        ZDOMan.instance.CreateNewZDO(piece.gameObject.name.GetStableHashCode()).Set("creator", _playerID);
        return true;
    }

    public bool HaveRequirements(Piece.Requirement[] resources, int quality) =>
        resources.All(r => GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(quality));

    public void ConsumeResources(Piece.Requirement[] resources, int quality)
    {
        foreach (Piece.Requirement r in resources)
        {
            GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(quality));
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    // Crafts the recipe, or upgrades the chosen item one level, when the player has the materials.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe.m_resources, quality))
        {
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            return;
        }
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount;
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        player.GetInventory().AddItem(item);
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible();
}

public class GameCamera : MonoBehaviour
{
    public float m_distance = 4f;

    // The mouse wheel zooms.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera() => m_distance = Mathf.Clamp(m_distance - Input.mouseScrollDelta.y, 1f, 10f);

    // The pointer is locked and hidden while playing, free while the menu is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        Cursor.lockState = Menu.IsVisible() ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = Menu.IsVisible();
    }
}

// Escape opens and closes the menu.
public class Menu : MonoBehaviour
{
    private static bool _visible;

    public static bool IsVisible() => _visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            _visible = !_visible;
        }
    }
}

// The host has no console, text prompt or chat; none of them is ever open.
public class Console
{
    public static bool IsVisible() => false;
}

public class TextInput
{
    public static bool IsVisible() => false;
}

public class Chat
{
    public static Chat instance;

    public bool HasFocus() => false;
}

// No translations are loaded, so a token shows as it is.
public class Localization
{
    public static Localization instance { get; } = new Localization();

    public string Localize(string text) => text;
}
