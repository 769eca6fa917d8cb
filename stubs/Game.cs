// Stands in for the game, which is not on these machines: its player, hotbar, hand, boat, server, input and
// Controls menu, as plain state and handlers written from the plug-in's calls; and the host's part, setting
// up a session with a local player, host or client, and a few items in the hotbar.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// A value the host owns; OnChange runs on each machine when it changes.
public class SyncVar<T>
{
    private T _value;

    public event Action<T> OnChange;

    public T Value
    {
        get => _value;
        set
        {
            bool changed = !Equals(_value, value);
            _value = value;
            if (changed) OnChange?.Invoke(value);
        }
    }
}

public class Item : MonoBehaviour
{
    public Player DeadPlayer, SyncedHolder, Holder;
    public bool IsInInventory, IsDeinitializing;
}

public class PlayerVitals
{
    public float Health = 100;
}

public class PlayerDying
{
    public bool IsDead;
}

public class Player : MonoBehaviour
{
    public static Player LocalPlayer;

    public PlayerInventory Inventory;
    public PlayerHolding Holding;
    public PlayerVitals Vitals = new PlayerVitals();
    public PlayerDying Dying = new PlayerDying();
    public bool BlockInputs, IsDeinitializing;
}

public static class Boat
{
    public static bool IsDrivingLocally, WantToDrive;
}

public static class GameInfo
{
    public static PlayerInput Input;
}

// One hotbar slot's highlight; it shows what the inventory holds for it.
public class InventorySlot
{
    private readonly PlayerInventory _inventory;
    private readonly byte _index;

    public InventorySlot(PlayerInventory inventory, int index)
    {
        _inventory = inventory;
        _index = (byte)index;
    }

    public bool Selected { get; private set; }
    public Item Item => _inventory._items.TryGetValue(_index, out var item) ? item : null;

    public void Select() => Selected = true;
    public void Deselect() => Selected = false;
}

public class PlayerInventory : MonoBehaviour
{
    public readonly Dictionary<byte, Item> _items = new Dictionary<byte, Item>();
    public readonly SyncVar<int> _syncedCurSlot = new SyncVar<int> { Value = -1 };
    private readonly List<InventorySlot> _itemSlots = new List<InventorySlot>();
    private int _localCurSlot = -1;

    public bool IsServerInitialized;

    // The game takes the synced slot's item in hand whenever the synced slot changes.
    public PlayerInventory() => _syncedCurSlot.OnChange += UpdateHeldItem;

    public Item SyncedCurItem { get; private set; }

    // For the example and the tests, which show the selection.
    public int LocalCurSlot => _localCurSlot;

    internal void AddSlots(int count)
    {
        for (int i = 0; i < count; i++) _itemSlots.Add(new InventorySlot(this, i));
    }

    private int GetTotalSlots() => _itemSlots.Count;

    // A hotbar key selects its slot, or unequips when it is the selected slot's own key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSlotKey(int slot) => LocalTrySelectSlot(slot == _localCurSlot ? -1 : slot);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnScroll(int dir)
    {
        int total = GetTotalSlots();
        LocalTrySelectSlot(((_localCurSlot + dir) % total + total) % total);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeselect(InputAction.CallbackContext context) => LocalTrySelectSlot(-1);

    public void LocalTrySelectSlot(int slot)
    {
        ApplySlot(slot);
        UpdateHeldItem(slot);
    }

    // The local slot and its highlight change at once, the synced slot through the host.
    public void ApplySlot(int slot)
    {
        if (_localCurSlot >= 0 && _localCurSlot < _itemSlots.Count) _itemSlots[_localCurSlot].Deselect();
        if (slot >= 0 && slot < _itemSlots.Count) _itemSlots[slot].Select();
        _localCurSlot = slot;
        Server.Instance.Send(() => ServerSetSyncedCurSlot(slot));
    }

    public void ServerSetSyncedCurSlot(int slot) => _syncedCurSlot.Value = slot;

    // Stows the item in hand and takes the slot's item in hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeldItem(int slot)
    {
        var holding = GetComponent<PlayerHolding>();
        if (holding.HeldItem) holding.HeldItem.IsInInventory = true;
        holding.HeldItem = SyncedCurItem = _items.TryGetValue((byte)slot, out var item) && item ? item : null;
        if (holding.HeldItem) holding.HeldItem.IsInInventory = false;
    }
}

public class PlayerHolding : MonoBehaviour
{
    public Item HeldItem, UninitializedHeldItem;
    private bool _isHoldingDrop;

    // The drop key sets the flag while it is down; its release drops the item in hand.
    private void Update()
    {
        if (GameInfo.Input.actions.FindAction("PlayerDrop").IsPressed()) _isHoldingDrop = true;
        else if (_isHoldingDrop)
        {
            _isHoldingDrop = false;
            Drop();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Drop()
    {
        if (HeldItem) Server.Instance.DropItem(GetComponent<Player>(), HeldItem);
    }
}

// The host. Its changes apply at once on the host; a client's apply in order after Delay seconds (0 is the
// next frame).
public class Server : MonoBehaviour
{
    public static Server Instance;

    public float Delay;
    private readonly Queue<(float Due, Action Apply)> _pending = new Queue<(float, Action)>();

    internal void Send(Action apply)
    {
        if (Player.LocalPlayer.Inventory.IsServerInitialized) apply();
        else _pending.Enqueue((Time.unscaledTime + Delay, apply));
    }

    private void Update()
    {
        while (_pending.Count > 0 && _pending.Peek().Due <= Time.unscaledTime) _pending.Dequeue().Apply();
    }

    public void RemoveItemFromInventory(Player player, Item item) => Send(() =>
    {
        foreach (var slot in player.Inventory._items.Where(p => p.Value == item).Select(p => p.Key).ToList())
            player.Inventory._items.Remove(slot);
        item.IsInInventory = false;
    });

    // The holder's hand takes the item, or keeps inHand where one is given.
    public void SetItemHolder(Item item, Player holder, Item inHand) => Send(() =>
    {
        item.Holder = item.SyncedHolder = holder;
        holder.Holding.HeldItem = inHand ? inHand : item;
    });

    // An item put into a slot is stowed unless it is the one in hand.
    public void PutItemInInventory(Player player, Item item, byte slot) => Send(() =>
    {
        player.Inventory._items[slot] = item;
        item.IsInInventory = player.Holding.HeldItem != item;
    });

    public void DropItem(Player player, Item item)
    {
        RemoveItemFromInventory(player, item);
        Send(() =>
        {
            item.Holder = item.SyncedHolder = null;
            player.Holding.HeldItem = null;
        });
    }
}

// The host's part: a session of the game, and its Controls menu.
public static class Session
{
    private static readonly List<GameObject> Objects = new List<GameObject>();

    // The game's Controls menu, hidden until the player opens it.
    public static GameObject Menu { get; private set; }

    // One item a slot from slot 1, "-" for an empty one; slot 1 is selected and its item in hand.
    public static void Start(bool host, string[] items, int slots = 9)
    {
        // The previous session leaves, so that only this one's objects run.
        foreach (var old in Objects) Object.Destroy(old);
        Objects.Clear();
        if (GameInfo.Input == null) GameInfo.Input = CreateInput();

        Server.Instance = Own("Server").AddComponent<Server>();
        var go = Own("Player");
        var player = Player.LocalPlayer = go.AddComponent<Player>();
        player.Holding = go.AddComponent<PlayerHolding>();
        var inventory = player.Inventory = go.AddComponent<PlayerInventory>();
        inventory.IsServerInitialized = host;
        inventory.AddSlots(slots);
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] == "-") continue;
            var item = Own(items[i]).AddComponent<Item>();
            item.Holder = item.SyncedHolder = player;
            item.IsInInventory = true;
            inventory._items[(byte)i] = item;
        }
        inventory.ServerSetSyncedCurSlot(0);
        inventory.LocalTrySelectSlot(0);
        Menu = BuildMenu(new[] { "PlayerPickUp", "PlayerDrop", "ChangeBait" }, new[] { "Deselect", "ScrollUp" });
    }

    private static GameObject Own(string name)
    {
        var go = new GameObject(name);
        Objects.Add(go);
        return go;
    }

    private static PlayerInventory Inventory => Player.LocalPlayer.Inventory;

    private static PlayerInput CreateInput()
    {
        var input = new GameObject("Input").AddComponent<PlayerInput>();
        input.actions = new InputActionAsset();
        void Add(string name, string keyboard, string controller, Action<InputAction.CallbackContext> performed = null)
        {
            var action = new InputAction(name, InputActionType.Button);
            action.AddBinding(new InputBinding { path = keyboard, groups = "Keyboard" });
            if (controller != null) action.AddBinding(new InputBinding { path = controller, groups = "Controller" });
            if (performed != null) action.performed += performed;
            action.Enable();
            input.actions.Actions.Add(action);
        }
        for (int i = 0; i < 9; i++)
        {
            int slot = i;
            Add("Hotbar" + (slot + 1), "<Keyboard>/" + (slot + 1), null, _ => Inventory.OnSlotKey(slot));
        }
        Add("ScrollUp", "<Mouse>/scroll/up", "<Gamepad>/dpad/up", _ => Inventory.OnScroll(-1));
        Add("ScrollDown", "<Mouse>/scroll/down", "<Gamepad>/dpad/down", _ => Inventory.OnScroll(1));
        // Shares its keyboard control with the Hotbar Modifier's default binding.
        Add("Deselect", "<Keyboard>/leftAlt", "<Gamepad>/buttonEast", c => Inventory.OnDeselect(c));
        Add("PlayerDrop", "<Keyboard>/g", "<Gamepad>/buttonNorth");
        Add("PlayerPickUp", "<Keyboard>/e", "<Gamepad>/buttonSouth");
        Add("ChangeBait", "<Keyboard>/b", "<Gamepad>/dpad/left");

        LocalizeStringEvent.Tables["en"] = new Dictionary<string, string>
        {
            ["PlayerPickUp"] = "Pick up", ["PlayerDrop"] = "Drop", ["ChangeBait"] = "Change bait",
            ["Deselect"] = "Put away", ["ScrollUp"] = "Previous slot",
        };
        LocalizeStringEvent.Tables["de"] = new Dictionary<string, string>
        {
            ["PlayerPickUp"] = "Aufheben", ["PlayerDrop"] = "Fallen lassen", ["ChangeBait"] = "Köder wechseln",
            ["Deselect"] = "Wegstecken", ["ScrollUp"] = "Voriger Platz",
        };
        return input;
    }

    // Columns of rows, each a label and a keyboard and a controller cell for one of the game's actions,
    // linked by explicit navigation: left and right within a row, up and down within a column, wrapping.
    public static GameObject BuildMenu(params string[][] columns)
    {
        var menu = Own("ControlsMenu");
        menu.SetActive(false);
        var container = Child(menu, "Columns");
        for (int c = 0; c < columns.Length; c++)
        {
            var column = Child(container, "Column" + (c + 1));
            column.AddComponent<VerticalLayoutGroup>();
            var rows = columns[c].Select(action => Row(column, action)).ToList();
            for (int r = 0; r < rows.Count; r++)
                for (int i = 0; i < 2; i++)
                    Link(rows[r][i], rows[(r + 1) % rows.Count][i], true);
        }
        return menu;
    }

    private static Selectable[] Row(GameObject column, string actionName)
    {
        var row = Child(column, actionName);
        var label = Child(row, "Label");
        label.AddComponent<TextMeshProUGUI>();
        label.AddComponent<LocalizeStringEvent>().Entry = actionName;
        var action = GameInfo.Input.actions.FindAction(actionName);
        var cells = new[] { "Keyboard", "Controller" }.Select(group =>
        {
            var cell = Child(row, group);
            var ui = cell.AddComponent<RebindActionUI>();
            ui.bindingText = Child(cell, "Binding").AddComponent<TextMeshProUGUI>();
            ui.Bind(action, action.bindings.First(b => b.groups == group).id.ToString());
            var selectable = cell.AddComponent<Selectable>();
            selectable.navigation = new Navigation { mode = Navigation.Mode.Explicit };
            return selectable;
        }).ToArray();
        Link(cells[0], cells[1], false);
        return cells;
    }

    // Read back after each write, so that a one-row column links to itself both ways.
    private static void Link(Selectable from, Selectable to, bool vertical)
    {
        var n = from.navigation;
        if (vertical) n.selectOnDown = to; else n.selectOnRight = to;
        from.navigation = n;
        n = to.navigation;
        if (vertical) n.selectOnUp = from; else n.selectOnLeft = from;
        to.navigation = n;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }
}
