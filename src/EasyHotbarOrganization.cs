using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EasyHotbarOrganization
{
    // The plug-in's start, run by BepInEx. Binds the two settings, sets up the Hotbar
    // Modifier and the mover, joins the Controls menu and the language to them and
    // patches the game.

    [BepInPlugin(PluginGuid, "EasyHotbarOrganization", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "EasyHotbarOrganization";

        /// <summary>
        /// Every class logs through the plug-in's log source.
        /// </summary>
        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            var input = new ModInput();
            var mover = gameObject.AddComponent<HotbarMover>();
            mover.Enabled = Config.Bind("General", "Enabled", true, "Hold the Hotbar Modifier and press a hotbar key or scroll to move the item in hand");
            mover.LogSteps = Config.Bind("General", "LogSteps", false, "Log each step of a move");
            mover.Input = input;
            ControlsMenu.Init(input);
            Strings.Hook();
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("EasyHotbarOrganization loaded");
        }

        // Rows noticed while the menu was being enabled are added on the next frame.
        private void Update() => ControlsMenu.ProcessPending();
    }

    // The Hotbar Modifier: a button with one keyboard and one controller binding, enabled
    // from the start. The binding ids are fixed, so the menu row's cells find the same
    // bindings in every session.

    public class ModInput
    {
        public static readonly Guid ModifierKeyboardId = new Guid("6d2c3f1e-8a47-4b0e-9c35-1f7a2b9e4d01");
        public static readonly Guid ModifierControllerId = new Guid("b81e5a90-2f63-4c7d-a4e8-0c9d3b7f6e12");

        public readonly InputAction Modifier = new InputAction("HotbarModifier", InputActionType.Button);

        public ModInput()
        {
            Modifier.AddBinding(new InputBinding { path = "<Keyboard>/leftAlt", groups = "Keyboard", id = ModifierKeyboardId });
            Modifier.AddBinding(new InputBinding { path = "<Gamepad>/leftShoulder", groups = "Controller", id = ModifierControllerId });
            Modifier.Enable();
        }
    }

    // The plug-in's own text in English, German, French and Spanish. Get gives an entry in
    // the selected locale's language, English where a language has none; LanguageChanged
    // is raised when the player picks another language.

    public static class Strings
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string> { ["ModifierRow"] = "Hotbar Modifier", ["HoldTag"] = "(hold)" },
            ["de"] = new Dictionary<string, string> { ["ModifierRow"] = "Hotbar-Modifikator", ["HoldTag"] = "(halten)" },
            ["fr"] = new Dictionary<string, string> { ["ModifierRow"] = "Modificateur de barre rapide", ["HoldTag"] = "(maintenir)" },
            ["es"] = new Dictionary<string, string> { ["ModifierRow"] = "Modificador de barra rápida", ["HoldTag"] = "(mantener)" },
        };

        public static event Action LanguageChanged;

        public static void Hook() => LocalizationSettings.SelectedLocaleChanged += _ => LanguageChanged?.Invoke();

        public static string Get(string key)
        {
            // Region variants such as "de-DE" take their language's entries.
            var code = LocalizationSettings.SelectedLocale?.Identifier.Code?.Split('-')[0];
            return code != null && Table.TryGetValue(code, out var entries) && entries.TryGetValue(key, out var text) ? text : Table["en"][key];
        }
    }

    // Marks an injected row and remembers the row it was cloned from.
    public class HotbarRow : MonoBehaviour
    {
        public Transform Source;
    }

    // Keybind menu. The ChangeBait row is noticed when its cell is enabled,
    // cloned into the smallest sibling column of its layout group
    // and retargeted at the shared Hotbar Modifier. Each cloned cell is told to
    // write the keyboard or controller binding that matches its device.

    public static class ControlsMenu
    {
        private const string TemplateAction = "ChangeBait";

        private static readonly FieldInfo ActionField = AccessTools.Field(typeof(RebindActionUI), "m_Action");
        private static readonly FieldInfo BindingIdField = AccessTools.Field(typeof(RebindActionUI), "m_BindingId");

        /// <summary>
        /// A set, so a cell enabled more than once before processing is handled once.
        /// </summary>
        private static readonly HashSet<RebindActionUI> Pending = new HashSet<RebindActionUI>();

        // Labels of the injected rows, refreshed when the language changes.
        private static readonly List<TextMeshProUGUI> Labels = new List<TextMeshProUGUI>();

        private static ModInput _input;

        public static void Init(ModInput input)
        {
            _input = input;
            Strings.LanguageChanged += OnLanguageChanged;
        }

        public static void Notice(RebindActionUI ui)
        {
            if (_input != null && ActionName(ui) == TemplateAction) Pending.Add(ui);
        }

        public static void ProcessPending()
        {
            if (Pending.Count == 0) return;

            // The set is copied and cleared before the loop because instantiating a clone enables
            // its cells, which calls Notice and adds to Pending during the loop. Those clones are
            // skipped on the next pass, since by then they are retargeted and carry a HotbarRow.
            var pending = Pending.ToList();
            Pending.Clear();
            foreach (var source in pending)
            {
                try
                {
                    if (source == null || ActionName(source) != TemplateAction) continue;
                    if (source.GetComponentInParent<HotbarRow>(true) != null) continue;   // one of ours

                    var row = FindRow(source.transform);
                    // The walk reached the root, so there is no column to put a copy into.
                    if (row.parent == null) continue;

                    var column = FindTargetColumn(row);
                    if (AlreadyInjected(column, row)) continue;
                    Inject(row, column);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Could not add the EasyHotbarOrganization row to the Controls menu: {e}");
                }
            }
        }

        // The row is the highest ancestor whose parent holds no cell bound to
        // another action.
        private static Transform FindRow(Transform node)
        {
            while (node.parent != null)
            {
                var siblings = node.parent.GetComponentsInChildren<RebindActionUI>(true);
                // Stops at the first parent that also holds a cell for another action, so the row
                // is the largest subtree made only of ChangeBait cells.
                if (siblings.Any(u => ActionName(u) != TemplateAction)) break;
                node = node.parent;
            }
            return node;
        }

        // The sibling layout column with the fewest cells, falling back to the
        // row's own column.
        private static Transform FindTargetColumn(Transform row)
        {
            var own = row.parent;
            if (own.parent == null) return own;

            Transform best = own;
            int bestCount = RowCount(own);
            foreach (Transform sibling in own.parent)
            {
                if (sibling == own || sibling.GetComponent<LayoutGroup>() == null) continue;
                int count = RowCount(sibling);
                // Empty layout groups are skipped. The strict comparison keeps the row's own
                // column on a tie. Among siblings, the first one with the lowest count wins: own
                // 8, siblings 7 and 7 picks the first 7.
                if (count > 0 && count < bestCount)
                {
                    best = sibling;
                    bestCount = count;
                }
            }
            return best;
        }

        private static int RowCount(Transform column)
            => column.Cast<Transform>().Count(c => c.GetComponentInChildren<RebindActionUI>(true) != null);

        // The clone may sit in another column than its source, so injected rows
        // are looked for in the whole container.
        private static bool AlreadyInjected(Transform column, Transform row)
        {
            var container = column.parent != null ? column.parent : column;
            // Matching on Source instead of the name stops a second copy when the cells are
            // enabled again.
            return container.GetComponentsInChildren<HotbarRow>(true).Any(m => m.Source == row);
        }

        private static void Inject(Transform row, Transform column)
        {
            // ChangeBait keeps its vanilla position; the copy goes directly below
            // the column's last cell
            var anchor = column.Cast<Transform>()
                .LastOrDefault(c => c.GetComponentInChildren<RebindActionUI>(true) != null)
                ?? row;
            // If the anchor is outside the column, the index becomes the last child, so the clone
            // lands at the end.
            int index = anchor.parent == column ? anchor.GetSiblingIndex() : column.childCount - 1;

            var clone = UnityEngine.Object.Instantiate(row.gameObject, column, false);
            clone.name = "EasyHotbar_" + _input.Modifier.name;
            // Instantiate appends the clone as the last child; this moves it directly below the
            // anchor.
            clone.transform.SetSiblingIndex(index + 1);
            // Added right after instantiation, so later passes skip the clone's cells and
            // AlreadyInjected finds it when the menu is enabled again.
            clone.AddComponent<HotbarRow>().Source = row;

            Retarget(clone.transform);
            ChainNavigation(anchor, clone.transform);
            Plugin.Log.LogInfo($"Added the EasyHotbarOrganization row to the Controls menu under '{column.name}'");
        }

        private static void Retarget(Transform clone)
        {
            // Key names, prompts and overlays are never taken as the label
            var excluded = new HashSet<TextMeshProUGUI>();
            var overlays = new List<Transform>();
            TextMeshProUGUI label = null;
            foreach (var ui in clone.GetComponentsInChildren<RebindActionUI>(true))
            {
                // A cell showing a controller binding gets the controller binding id
                bool onController = ui.ResolveActionAndBinding(out var action, out var bindingIndex)
                    && InputBinding.MaskByGroup("Controller").Matches(action.bindings[bindingIndex]);

                ActionField.SetValue(ui, InputActionReference.Create(_input.Modifier));
                BindingIdField.SetValue(ui, (onController ? ModInput.ModifierControllerId : ModInput.ModifierKeyboardId).ToString());
                ui.UpdateBindingDisplay();

                foreach (var own in new[] { ui.bindingText, ui.rebindPrompt, ui.rebindInfo })
                    if (own != null) excluded.Add(own);
                if (ui.rebindOverlay != null) overlays.Add(ui.rebindOverlay.transform);
                // Only a label inside the clone is taken; a reference that still points at the
                // source row would rename the ChangeBait row.
                if (label == null && ui.actionLabel != null && ui.actionLabel.transform.IsChildOf(clone)) label = ui.actionLabel;
            }

            // Without an actionLabel the label is whatever remains of the clone
            // besides the key names
            label = label ?? clone.GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(t => !excluded.Contains(t)
                    && !overlays.Any(o => t.transform.IsChildOf(o)));
            if (label == null)
            {
                Plugin.Log.LogWarning("No label found in the cloned Controls row");
                return;
            }

            // The localized text would otherwise overwrite the label
            var localized = label.GetComponent<LocalizeStringEvent>();
            if (localized != null) localized.enabled = false;
            label.text = LabelText();
            // Kept for language changes; destroyed labels compare equal to null and are pruned at
            // the next change.
            Labels.Add(label);
        }

        // Links the clone's selectables between the anchor's and those that
        // were below the anchor
        private static void ChainNavigation(Transform anchor, Transform clone)
        {
            var up = anchor.GetComponentsInChildren<Selectable>(true);
            var down = clone.GetComponentsInChildren<Selectable>(true);
            // Selectables are paired by index between anchor and clone, so rows whose counts
            // differ are left unlinked.
            if (down.Length != up.Length) return;

            for (int i = 0; i < up.Length; i++)
            {
                var a = up[i];
                // Only explicit navigation is rewired; automatic navigation finds the clone by
                // itself.
                if (a.navigation.mode != Navigation.Mode.Explicit) continue;

                // Captured before the anchor's selectOnDown is replaced below.
                var below = a.navigation.selectOnDown;
                var b = down[i];

                // Navigation is a struct, so it is copied, changed and assigned back.
                var navB = b.navigation;
                navB.mode = Navigation.Mode.Explicit;
                navB.selectOnUp = a;
                navB.selectOnDown = below;
                navB.selectOnLeft = MapWithinRow(a.navigation.selectOnLeft, up, down);
                navB.selectOnRight = MapWithinRow(a.navigation.selectOnRight, up, down);
                b.navigation = navB;

                var navA = a.navigation;
                navA.selectOnDown = b;
                a.navigation = navA;

                // The row below is repointed only if it pointed back at the anchor, so other
                // explicit links stay as they are.
                if (below != null && below.navigation.mode == Navigation.Mode.Explicit
                    && below.navigation.selectOnUp == a)
                {
                    var nav = below.navigation;
                    nav.selectOnUp = b;
                    below.navigation = nav;
                }
            }
        }

        // A neighbour inside the anchor row maps to the clone's matching selectable
        private static Selectable MapWithinRow(Selectable target, Selectable[] original, Selectable[] clone)
        {
            // Neighbours outside the anchor row are kept as they are.
            int index = Array.IndexOf(original, target);
            return index < 0 ? target : clone[index];
        }

        private static string LabelText() => $"{Strings.Get("ModifierRow")} <size=75%>{Strings.Get("HoldTag")}</size>";

        private static void OnLanguageChanged()
        {
            Labels.RemoveAll(l => l == null);
            foreach (var l in Labels) l.text = LabelText();
        }

        private static string ActionName(RebindActionUI ui)
        {
            var reference = ActionField.GetValue(ui) as InputActionReference;
            return reference != null && reference.action != null ? reference.action.name : null;
        }
    }

    [HarmonyPatch(typeof(RebindActionUI), "OnEnable")]
    internal static class RebindActionUIOnEnablePatch
    {
        private static void Postfix(RebindActionUI __instance) => ControlsMenu.Notice(__instance);
    }

    // With the modifier held, a hotbar key or scroll moves the held item to that
    // slot instead of selecting it, swapping it with whatever the slot holds.
    // The host applies the swap and the move waits for it to be confirmed.

    public class HotbarMover : MonoBehaviour
    {
        private const float ConfirmTimeout = 3f;
        private const int MaxQueued = 9;

        // A quick tap of the modifier alone, without any move, still unequips.
        private const float UnequipTapMax = 0.5f;

        /// <summary>
        /// Set in Awake; the last instance created wins.
        /// </summary>
        public static HotbarMover Instance { get; private set; }

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> LogSteps;
        public ModInput Input;
        public bool BlocksDrop => _busy;

        private PlayerInventory _inventory;
        private Item _movingItem;
        private readonly Queue<int> _targets = new Queue<int>();
        /// <summary>
        /// -1 means no move in progress.
        /// </summary>
        private int _sourceSlot = -1;
        private int _virtualSlot = -1;
        private bool _busy;
        private PlayerInventory _holdingBack;
        private bool _deferredUnequip;
        private bool _movedDuringHold;
        private float _unequipPressTime;

        private static readonly FieldInfo LocalCurSlotField = AccessTools.Field(typeof(PlayerInventory), "_localCurSlot");
        private static readonly MethodInfo GetTotalSlotsMethod = AccessTools.Method(typeof(PlayerInventory), "GetTotalSlots");
        private static readonly MethodInfo UpdateHeldItemMethod = AccessTools.Method(typeof(PlayerInventory), "UpdateHeldItem");
        private static readonly FieldInfo ItemSlotsField = AccessTools.Field(typeof(PlayerInventory), "_itemSlots");
        private static readonly FieldInfo IsHoldingDropField = AccessTools.Field(typeof(PlayerHolding), "_isHoldingDrop");
        private static readonly PropertyInfo SyncedCurItemProperty = AccessTools.Property(typeof(PlayerInventory), "SyncedCurItem");

        private void Awake() => Instance = this;

        private bool ModifierHeld => Enabled != null && Enabled.Value && Input != null && Input.Modifier.IsPressed();

        public bool OnSelectSlot(PlayerInventory inventory, int slot)
        {
            // While a move runs every hotbar key is swallowed, and Chain queues it only while the
            // modifier is still held.
            if (_busy) return Chain(inventory, slot);
            if (!ModifierHeld) return false;
            _movedDuringHold = true;
            return RequestMove(inventory, from => slot);
        }

        // Scrolling wraps around the player's slot count
        public bool OnScroll(PlayerInventory inventory, int dir)
        {
            // While busy the scroll steps from _virtualSlot, the slot the item will reach after
            // the queued moves, not from the current slot.
            if (_busy) return Chain(inventory, Wrap(inventory, _virtualSlot + dir));
            if (!ModifierHeld || dir == 0) return false;
            _movedDuringHold = true;
            return RequestMove(inventory, from => Wrap(inventory, from + dir));
        }

        private static int Wrap(PlayerInventory inventory, int slot)
        {
            int total = TotalSlots(inventory);
            // Keeps the result in 0..total-1 for negative input. With 9 slots, -1 gives ((-1 % 9)
            // + 9) % 9 = 8 and 9 gives 0. With no slots the value is returned unchanged and the
            // range checks reject it.
            return total > 0 ? ((slot % total) + total) % total : slot;
        }

        // A deselect pressed through the modifier's own controls is deferred:
        // released quickly without a move it becomes the unequip, otherwise
        // nothing happens
        public bool OnDeselect(PlayerInventory inventory, InputAction.CallbackContext context)
        {
            if (_busy) return true;
            if (Enabled == null || !Enabled.Value || Input == null || context.control == null) return false;
            // Only a deselect coming from a control bound to the modifier is deferred; any other
            // deselect proceeds normally.
            if (!Input.Modifier.controls.Contains(context.control)) return false;

            _inventory = inventory;
            _deferredUnequip = true;
            _movedDuringHold = false;
            _unequipPressTime = Time.unscaledTime;
            return true;
        }

        // The game's own actions, found by name
        private static InputAction GameAction(string name)
        {
            try { return GameInfo.Input?.actions?.FindAction(name); }
            catch (Exception) { return null; }
        }

        private static bool GameActionPressed(string name)
        {
            var action = GameAction(name);
            return action != null && action.IsPressed();
        }

        private static bool PickUpPressedThisFrame()
        {
            var action = GameAction("PlayerPickUp");
            return action != null && action.WasPressedThisFrame();
        }

        // A pick-up press during the hold cancels the deferred unequip; a quick
        // release of the modifier otherwise unequips
        private void Update()
        {
            // A pick-up during the hold counts as a move, so the release does not unequip.
            if (_deferredUnequip && !_movedDuringHold && PickUpPressedThisFrame()) _movedDuringHold = true;

            if (_deferredUnequip && (Input == null || !Input.Modifier.IsPressed()))
            {
                _deferredUnequip = false;
                // Measured in unscaled time. Pressed at 10.0 and released at 10.4 unequips,
                // released at 10.6 does nothing.
                if (Time.unscaledTime - _unequipPressTime <= UnequipTapMax
                    && !_movedDuringHold && !_busy && _inventory != null
                    && Player.LocalPlayer != null && !Player.LocalPlayer.BlockInputs
                    && !Boat.IsDrivingLocally && !Boat.WantToDrive)
                    _inventory.LocalTrySelectSlot(-1);
            }
        }

        // Begins, or chains onto, the swap. Returns false when something should
        // be a plain selection instead.
        private bool RequestMove(PlayerInventory inventory, Func<int, int> target)
        {
            var player = Player.LocalPlayer;
            if (player == null || inventory == null || player.Inventory != inventory) return false;
            if (Server.Instance == null) return false;

            if (player.BlockInputs || Boat.IsDrivingLocally || Boat.WantToDrive || !IsAlive(player)) return false;

            if (!CanStart(player, inventory, out int source, out var item))
            {
                // The key is swallowed while something is held or selected
                int selected = (int)LocalCurSlotField.GetValue(inventory);
                // The key is swallowed whenever something is held, half-equipped or in the
                // selected slot; otherwise it stays a plain selection.
                return player.Holding.HeldItem != null || player.Holding.UninitializedHeldItem != null
                    || (selected >= 0 && SlotItem(inventory, selected) != null);
            }

            int destination = target(source);
            int total = TotalSlots(inventory);
            if (destination < 0 || destination >= total || destination == source) return true;   // clicking the held slot must not unequip

            // The move starts only from the slot the host has confirmed
            if (inventory._syncedCurSlot.Value != source) return true;

            _sourceSlot = source;
            _movingItem = item;
            _inventory = inventory;
            _virtualSlot = source;
            // Queued before the coroutine starts so Run finds the first target.
            Enqueue(inventory, source, destination);

            StartCoroutine(Run(player, inventory));
            return true;
        }

        private bool Chain(PlayerInventory inventory, int to)
        {
            // The implicit bool is false for a destroyed moving item, so nothing is queued for it.
            if (ModifierHeld && _movingItem && inventory == _inventory)
                Enqueue(inventory, _virtualSlot, to);
            return true;
        }

        // Drops out-of-range and unchanged targets and caps the queue.
        private bool Enqueue(PlayerInventory inventory, int from, int to)
        {
            int total = TotalSlots(inventory);
            // The press is consumed even when the target is dropped, so it never falls through to
            // a plain selection.
            if (to < 0 || to >= total || to == from || _targets.Count >= MaxQueued) return true;

            _targets.Enqueue(to);
            // Only accepted targets advance _virtualSlot, so later chained moves are counted from
            // the last slot that will really be reached.
            _virtualSlot = to;
            _movedDuringHold = true;
            return true;
        }

        // A move starts only from the held, fully equipped item in the selected
        // slot, and not while a drop is being held.
        private static bool CanStart(Player player, PlayerInventory inventory, out int source, out Item item)
        {
            source = -1;
            item = null;
            if (player.BlockInputs || Boat.IsDrivingLocally || Boat.WantToDrive || !IsAlive(player)) return false;
            if (player.Holding.UninitializedHeldItem != null) return false;
            // A drop blocks the move only while its flag is set and the drop key is still down.
            if ((bool)IsHoldingDropField.GetValue(player.Holding) && GameActionPressed("PlayerDrop")) return false;

            source = (int)LocalCurSlotField.GetValue(inventory);
            if (source < 0) return false;
            item = SlotItem(inventory, source);
            // The item must be this player's, not a dead player's item, and in the hand rather
            // than stowed.
            if (item == null || item.DeadPlayer != null || item.SyncedHolder != player) return false;
            if (player.Holding.HeldItem != item || item.IsInInventory) return false;
            return true;
        }

        private IEnumerator Run(Player player, PlayerInventory inventory)
        {
            _busy = true;
            _holdingBack = inventory;
            try
            {
                int source = _sourceSlot;
                while (_targets.Count > 0)
                {
                    int target = _targets.Dequeue();
                    if (!TrySwap(player, inventory, source, target, out var other)) break;

                    // Each step gets three seconds of unscaled time from the swap request.
                    float deadline = Time.unscaledTime + ConfirmTimeout;
                    while (!Confirmed(inventory, source, target, other))
                    {
                        if (Time.unscaledTime > deadline || player == null)
                        {
                            Plugin.Log.LogWarning($"Move {source + 1} → {target + 1}: the host didn't confirm in time");
                            // A timeout drops the rest of the queue. The break only leaves the
                            // waiting loop.
                            _targets.Clear();
                            break;
                        }
                        yield return null;
                    }
                    // Runs after a confirmation and after a timeout alike. A target that does not
                    // hold the moved item ends the chain, and the finally block then lines the
                    // hand up with whatever the host settled on.
                    if (SlotItem(inventory, target) != _movingItem) break;   // rejected

                    // The next step starts from the slot just reached; other is reset for the next
                    // swap.
                    source = target;
                    other = null;
                }
            }
            finally
            {
                // Cleared before Reconcile, so HoldsBackHeldUpdate already returns false for the
                // held-item update done there.
                _holdingBack = null;
                Reconcile(player, inventory);
                _targets.Clear();
                _movingItem = null;
                _sourceSlot = _virtualSlot = -1;
                _busy = false;
            }
        }

        // Brings the local selection and the held item in line with the
        // confirmed slot after the moves
        private void Reconcile(Player player, PlayerInventory inventory)
        {
            if (player == null || inventory == null) return;
            try
            {
                // The host-confirmed slot decides the selection, not the local one.
                int slot = inventory._syncedCurSlot.Value;
                SetLocalSlot(inventory, slot);

                // When the confirmed slot still holds the moved item in the hand,
                // only the cached current item needs correcting
                var item = _movingItem;
                if (item != null && SlotItem(inventory, slot) == item
                    && player.Holding.HeldItem == item && !item.IsInInventory && item.Holder == player)
                {
                    SyncedCurItemProperty.SetValue(inventory, item, null);
                    return;
                }

                UpdateHeldItemMethod.Invoke(inventory, new object[] { slot });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not restore the hand after a move: {e}");
            }
        }

        // Aligns the local selection with the given slot
        private static void SetLocalSlot(PlayerInventory inventory, int slot)
        {
            int local = (int)LocalCurSlotField.GetValue(inventory);
            if (local == slot) return;

            var slots = (List<InventorySlot>)ItemSlotsField.GetValue(inventory);
            // Out-of-range slots, including -1, select or deselect nothing.
            if (local >= 0 && local < slots.Count) slots[local].Deselect();
            if (slot >= 0 && slot < slots.Count) slots[slot].Select();
            LocalCurSlotField.SetValue(inventory, slot);
        }

        private bool Confirmed(PlayerInventory inventory, int source, int target, Item other)
        {
            if (SlotItem(inventory, target) != _movingItem) return false;
            if (SlotItem(inventory, source) != other) return false;
            if (inventory._syncedCurSlot.Value != target) return false;
            // The slot UI must show the swap as well
            var slots = (List<InventorySlot>)ItemSlotsField.GetValue(inventory);
            // The implicit bool turns a destroyed item into null, so an empty source slot compares
            // equal to a null other.
            return slots[target].Item == _movingItem && (slots[source].Item ? slots[source].Item : null) == other;
        }

        public bool HoldsBackHeldUpdate(PlayerInventory inventory)
            => _holdingBack != null && inventory == _holdingBack;

        // Checks that the held item still matches before each step.
        private bool TrySwap(Player player, PlayerInventory inventory, int source, int target, out Item other)
        {
            other = null;
            var server = Server.Instance;
            var item = _movingItem;
            if (!server || player == null || player.IsDeinitializing || !IsAlive(player)) return false;

            if (player.Holding.HeldItem != item || player.Holding.UninitializedHeldItem != null
                || (int)LocalCurSlotField.GetValue(inventory) != source) return false;

            int total = TotalSlots(inventory);
            if (target < 0 || target >= total || SlotItem(inventory, source) != item
                || item == null || item.IsDeinitializing || item.IsInInventory || item.SyncedHolder != player) return false;

            other = SlotItem(inventory, target);
            if (other != null && (other.IsDeinitializing || other.SyncedHolder != player || other.DeadPlayer != null)) return false;

            // Slots are logged 1-based.
            if (LogSteps.Value) Plugin.Log.LogInfo($"Move {item.name} {source + 1} → {target + 1}" + (other != null ? $", {other.name} → {source + 1}" : "")
                + (inventory.IsServerInitialized ? " (host)" : ""));

            // On the host the slots are written directly and the synced slot set at once, with no
            // round trip to wait for.
            if (inventory.IsServerInitialized)
            {
                // The byte keys hold because TotalSlots caps targets at nine.
                inventory._items[(byte)source] = other;
                inventory._items[(byte)target] = item;
                inventory.ServerSetSyncedCurSlot(target);
                SetLocalSlot(inventory, target);
                return true;
            }

            server.RemoveItemFromInventory(player, item);
            server.SetItemHolder(item, player, null);
            if (other != null)
            {
                server.RemoveItemFromInventory(player, other);
                // The moving item goes into the target before the other item is put into the
                // source slot.
                server.PutItemInInventory(player, item, (byte)target);
                server.SetItemHolder(other, player, item);
                server.PutItemInInventory(player, other, (byte)source);
            }
            else
            {
                server.PutItemInInventory(player, item, (byte)target);
            }
            inventory.ApplySlot(target);
            return true;
        }

        private static bool IsAlive(Player player)
        {
            return player.Vitals != null && player.Vitals.Health > 0 && !player.Dying.IsDead;
        }

        private static int TotalSlots(PlayerInventory inventory)
            // Capped at the nine hotbar slots
            => Math.Min(9, (int)GetTotalSlotsMethod.Invoke(inventory, null));

        private static Item SlotItem(PlayerInventory inventory, int slot)
        {
            // A missing key and a destroyed item both read as an empty slot.
            return inventory._items.TryGetValue((byte)slot, out var item) && item ? item : null;
        }

        private static int FindSlot(PlayerInventory inventory, Item item)
        {
            foreach (var pair in inventory._items.ToList())
                if (pair.Value == item) return pair.Key;
            return -1;
        }
    }

    // The game's hotbar keys, scroll and deselect go to the mover first; the game's own
    // handling is skipped when the mover takes them.

    [HarmonyPatch(typeof(PlayerInventory), "OnSlotKey")]
    internal static class SlotKeyPatch
    {
        private static bool Prefix(PlayerInventory __instance, int slot) => !HotbarMover.Instance.OnSelectSlot(__instance, slot);
    }

    [HarmonyPatch(typeof(PlayerInventory), "OnScroll")]
    internal static class ScrollPatch
    {
        private static bool Prefix(PlayerInventory __instance, int dir) => !HotbarMover.Instance.OnScroll(__instance, dir);
    }

    [HarmonyPatch(typeof(PlayerInventory), "OnDeselect")]
    internal static class DeselectPatch
    {
        private static bool Prefix(PlayerInventory __instance, InputAction.CallbackContext context) => !HotbarMover.Instance.OnDeselect(__instance, context);
    }

    // The game's own held-item update waits while a move runs, so it doesn't take the hand
    // away in the middle of a swap.

    [HarmonyPatch(typeof(PlayerInventory), "UpdateHeldItem")]
    internal static class UpdateHeldItemPatch
    {
        private static bool Prefix(PlayerInventory __instance) => !HotbarMover.Instance.HoldsBackHeldUpdate(__instance);
    }

    // A drop while a move runs would drop the item in the middle of the swap.

    [HarmonyPatch(typeof(PlayerHolding), "Drop")]
    internal static class DropPatch
    {
        private static bool Prefix() => !HotbarMover.Instance.BlocksDrop;
    }
}
