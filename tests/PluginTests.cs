// The plug-in loaded as BepInEx loads it into the stand-in game, driven by the game's keys and frames.
using EasyHotbarOrganization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

// The tests share the one loaded plug-in and the game's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private const string Alt = "<Keyboard>/leftAlt";
    /// <summary>
    /// Console output is captured from here on, so the plug-in's log lines can be searched; Start
    /// clears it, while LoadLog keeps what loading wrote.
    /// </summary>
    private static readonly StringWriter Log = new StringWriter();
    private static readonly string LoadLog;

    // Loaded once per run, as the mod loader does.
    static PluginTests()
    {
        Console.SetOut(Log);
        // AddComponent runs the plug-in's Awake and OnEnable through Host.Added before returning,
        // so its load messages are in Log on the next line.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        LoadLog = Log.ToString();
    }

    private static PlayerInventory Inventory => Player.LocalPlayer.Inventory;

    private static void Start(bool host = true, float delay = 0, int slots = 9, params string[] items)
    {
        // Releasing every key and running a frame first means a key left down by an earlier test
        // is seen as released; without items, Rod is in slot 1 and Bait in slot 3.
        InputSystem.ReleaseAll();
        Host.Frame();
        Session.Start(host, items.Length > 0 ? items : new[] { "Rod", "-", "Bait" }, slots);
        Server.Instance.Delay = delay;
        Log.GetStringBuilder().Clear();
    }

    private static string Key(int slot) => "<Keyboard>/" + slot;

    /// <summary>
    /// No frame passes between press and release, so an assertion right after a Tap sees only what
    /// the two calls did.
    /// </summary>
    private static void Tap(string path)
    {
        InputSystem.Press(path);
        InputSystem.Release(path);
    }

    // The nine slots, the selected slot and the item in hand, slots 1-based.
    private static string State()
    {
        var held = Player.LocalPlayer.Holding.HeldItem;
        // A missing or destroyed item shows '-', only nine slots are listed whatever the hotbar
        // size, and a selected slot of 0 means LocalCurSlot is -1, nothing selected.
        var slots = Enumerable.Range(0, 9).Select(i => Inventory._items.TryGetValue((byte)i, out var item) && item ? item.name : "-");
        return $"{string.Join(" ", slots)} | {Inventory.LocalCurSlot + 1} | {(held ? held.name : "nothing")}";
    }

    [Fact]
    public void Start_LoadsBindsSettingsEnablesModifierAndPatchesTheGame()
    {
        Assert.Contains("EasyHotbarOrganization loaded", LoadLog);
        Assert.True(HotbarMover.Instance.Enabled.Value);
        Assert.False(HotbarMover.Instance.LogSteps.Value);
        Assert.True(HotbarMover.Instance.Input.Modifier.enabled);
        // Patched methods are compared as Type.Method names, sorted, so the list must be exactly
        // these six.
        Assert.Equal(new[] { "PlayerHolding.Drop", "PlayerInventory.OnDeselect", "PlayerInventory.OnScroll", "PlayerInventory.OnSlotKey", "PlayerInventory.UpdateHeldItem", "RebindActionUI.OnEnable" },
            Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ModifierAndKey_SwapsTheItemInHandIntoThatSlot(bool host)
    {
        Start(host);
        InputSystem.Press(Alt);
        Tap(Key(3));
        // A client selects at once; its slots wait for the host.
        Assert.Equal(host ? "Bait - Rod - - - - - - | 3 | Rod" : "Rod - Bait - - - - - - | 3 | Rod", State());
        Host.Run(0.1f);
        InputSystem.Release(Alt);
        Host.Run(0.1f);
        Assert.Equal("Bait - Rod - - - - - - | 3 | Rod", State());
        // _syncedCurSlot is 0-based, so 2 is slot 3.
        Assert.Equal(2, Inventory._syncedCurSlot.Value);
        Assert.False(Inventory.SyncedCurItem.IsInInventory);
        Assert.True(Inventory._items[0].IsInInventory);
    }

    [Theory]
    [InlineData(1, "<Mouse>/scroll/up", 9)]
    [InlineData(9, "<Mouse>/scroll/down", 1)]
    [InlineData(4, "<Mouse>/scroll/down", 5)]
    public void ModifierAndScroll_MovesOneSlotWrappingAtBothEnds(int from, string wheel, int to)
    {
        // Only slot from holds Rod; slot 1 is selected at the start, so the key is tapped only for
        // another slot. Example: from 9, scroll down wraps to slot 1.
        Start(items: Enumerable.Range(1, 9).Select(i => i == from ? "Rod" : "-").ToArray());
        if (from != 1) Tap(Key(from));
        InputSystem.Press(Alt);
        Tap(wheel);
        InputSystem.Release(Alt);
        Host.Run(0.1f);
        Assert.Equal(string.Join(" ", Enumerable.Range(1, 9).Select(i => i == to ? "Rod" : "-")) + $" | {to} | Rod", State());
    }

    [Fact]
    public void KeysAndScrollDuringAMove_AreCarriedOutInTurn()
    {
        Start(host: false);
        InputSystem.Press(Alt);
        Tap(Key(3));
        Tap(Key(5));
        Tap("<Mouse>/scroll/down");
        // Traced: Rod goes 1 → 3, swapping Bait into slot 1, then 3 → 5, then one slot down to 6,
        // all within 25 frames.
        Host.Run(0.5f);
        Assert.Equal("Bait - - - - Rod - - - | 6 | Rod", State());
    }

    [Fact]
    public void QueuedTargets_StopAtNine()
    {
        Start(host: false);
        InputSystem.Press(Alt);
        Tap(Key(2));
        // Nine more targets are queued, 3 to 9, 1 and 2; the tenth, 3, is dropped.
        foreach (var slot in new[] { 3, 4, 5, 6, 7, 8, 9, 1, 2, 3 }) Tap(Key(slot));
        // Traced: Rod 1 → 2, on to 3, swapping Bait into slot 2, through 9 to 1, then to 2,
        // swapping Bait into slot 1; a kept tenth target would end Rod in slot 3.
        Host.Run(1f);
        Assert.Equal("Bait Rod - - - - - - - | 2 | Rod", State());
    }

    [Fact]
    public void HostSilentFor3Seconds_WarnsDropsTheQueueAndKeepsTheHostsState()
    {
        Start(host: false, delay: 10);
        InputSystem.Press(Alt);
        Tap(Key(3));
        Tap(Key(5));
        // In these 175 frames the host, with a delay of 10, never confirms the first move, so the
        // slots fall back to its unchanged state and the queued move to 5 is not carried out; the
        // warning must appear once.
        Host.Run(3.5f);
        Assert.Equal("Rod - Bait - - - - - - | 1 | Rod", State());
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("Warning") && l.Contains("Move 1 → 3: the host didn't confirm in time"));
        Assert.False(Player.LocalPlayer.Holding.HeldItem.IsInInventory);
    }

    [Theory]
    [InlineData(true, 3, 9, "Rod - Bait - - - - - - | 3 | Bait")]   // nothing in hand or selected: a plain selection
    [InlineData(false, 1, 9, "Rod - Bait - - - - - - | 1 | Rod")]   // its own slot: swallowed, no unequip
    [InlineData(false, 7, 5, "Rod - Bait - - - - - - | 1 | Rod")]   // past the five slots: swallowed
    public void NoMove_PlainSelectionOrSwallowed(bool emptyHand, int key, int slots, string expected)
    {
        Start(slots: slots);
        if (emptyHand) Tap(Key(1));
        InputSystem.Press(Alt);
        Tap(Key(key));
        InputSystem.Release(Alt);
        Host.Run(0.1f);
        Assert.Equal(expected, State());
    }

    [Fact]
    public void DuringAMove_DropAndHeldItemUpdateWait()
    {
        // With a delay of 1 the first move is still unconfirmed while g is held and released and
        // UpdateHeldItem is invoked for slot 1, so none of these may change the state.
        Start(host: false, delay: 1);
        InputSystem.Press(Alt);
        Tap(Key(3));
        InputSystem.Press("<Keyboard>/g");
        Host.Run(0.1f);
        InputSystem.Release("<Keyboard>/g");
        Host.Run(0.1f);
        AccessTools.Method(typeof(PlayerInventory), "UpdateHeldItem").Invoke(Inventory, new object[] { 1 });
        Assert.Equal("Rod - Bait - - - - - - | 3 | Rod", State());
        Host.Run(1.5f);
        InputSystem.Release(Alt);
        Assert.Equal("Bait - Rod - - - - - - | 3 | Rod", State());

        // Once the move is over, the drop works again.
        InputSystem.Press("<Keyboard>/g");
        Host.Frame();
        InputSystem.Release("<Keyboard>/g");
        Host.Run(1.1f);
        Assert.Equal("Bait - - - - - - - - | 3 | nothing", State());
    }

    [Theory]
    [InlineData(0.4f, false, "nothing")]
    [InlineData(0.6f, false, "Rod")]
    [InlineData(0.2f, true, "Rod")]
    public void ModifiersOwnDeselect_UnequipsOnlyOnAQuickReleaseWithoutMoveOrPickUp(float hold, bool pickUp, string held)
    {
        Start();
        InputSystem.Press(Alt);
        // Pressing the modifier alone keeps the selection and the item in hand.
        Assert.Equal("Rod - Bait - - - - - - | 1 | Rod", State());
        if (pickUp) Tap("<Keyboard>/e");
        // Releasing after 0.4 seconds (20 frames) unequips; after 0.6 seconds (30 frames) Rod
        // stays, as it does after a pick-up with E during a 0.2 second hold.
        Host.Run(hold);
        InputSystem.Release(Alt);
        Host.Run(0.1f);
        Assert.EndsWith("| " + held, State());
    }

    [Fact]
    public void PressesThatPassToTheGame_AndThoseSwallowed()
    {
        // A deselect from another control than the modifier's unequips at once.
        Start();
        Tap("<Gamepad>/buttonEast");
        Assert.Equal("Rod - Bait - - - - - - | 0 | nothing", State());

        // While a move runs, a key after the modifier's release is swallowed and not queued.
        Start(host: false);
        InputSystem.Press(Alt);
        Tap(Key(3));
        InputSystem.Release(Alt);
        Tap(Key(5));
        Host.Run(0.2f);
        // Key 5 came after the release, so it was neither carried out nor kept: Rod ends in slot 3
        // from the first move alone.
        Assert.Equal("Bait - Rod - - - - - - | 3 | Rod", State());

        // With the drop key held, no move starts and the key is swallowed.
        Start();
        InputSystem.Press("<Keyboard>/g");
        Host.Frame();
        InputSystem.Press(Alt);
        Tap(Key(3));
        Assert.Equal("Rod - Bait - - - - - - | 1 | Rod", State());
    }

    [Fact]
    public void Settings_EnabledOffSelectsAsTheGameAndLogStepsLogsEachStep()
    {
        Start();
        // Settings belong to the one plug-in all tests share, so each change is undone in finally
        // even when an assertion fails.
        HotbarMover.Instance.Enabled.Value = false;
        try
        {
            InputSystem.Press(Alt);
            // With the mod off, the modifier acts at once as the game's deselect and key 3 as a
            // plain selection.
            Assert.Equal("Rod - Bait - - - - - - | 0 | nothing", State());
            Tap(Key(3));
            Assert.Equal("Rod - Bait - - - - - - | 3 | Bait", State());
        }
        finally { HotbarMover.Instance.Enabled.Value = true; }

        Start();
        HotbarMover.Instance.LogSteps.Value = true;
        try
        {
            InputSystem.Press(Alt);
            Tap(Key(3));
            Assert.Contains("Move Rod 1 → 3, Bait → 1 (host)", Log.ToString());
        }
        finally { HotbarMover.Instance.LogSteps.Value = false; }
    }

    private static Transform[] ShowMenu(GameObject menu)
    {
        // Deactivating first makes the next SetActive an inactive-to-active change, the only case
        // in which it calls OnEnable; the frame then runs Update and coroutines.
        menu.SetActive(false);
        menu.SetActive(true);
        Host.Frame();
        // The columns are the children of the first LayoutGroup's parent, in tree order, inactive
        // ones included.
        return menu.transform.GetComponentInChildren<LayoutGroup>(true).transform.parent.Cast<Transform>().ToArray();
    }

    private static Selectable KeyboardCell(Transform row) => row.GetComponentInChildren<Selectable>(true);

    [Fact]
    public void ControlsMenu_CopiesTheChangeBaitRowOnceBelowTheShorterColumn()
    {
        Start();
        var columns = ShowMenu(Session.Menu);
        // A second showing must not add a second copy, hence the single HotbarRow; the copy is the
        // third row of the second column.
        ShowMenu(Session.Menu);
        var rows = columns[1].Cast<Transform>().ToArray();
        var copy = rows[2];
        Assert.Single(Session.Menu.GetComponentsInChildren<HotbarRow>(true));
        Assert.Equal("ChangeBait", copy.GetComponent<HotbarRow>().Source.name);
        Assert.Equal("Hotbar Modifier <size=75%>(hold)</size>", copy.GetComponentInChildren<TextMeshProUGUI>(true).text);
        Assert.Equal(new[] { "<Keyboard>/leftAlt", "<Gamepad>/leftShoulder" }, copy.GetComponentsInChildren<RebindActionUI>(true).Select(c => c.bindingText.text));
        Assert.Equal("<Keyboard>/b", columns[0].GetComponentsInChildren<RebindActionUI>(true)[4].bindingText.text);

        // Explicit navigation: the row above, the copy, then the row below (the column wraps to its first row).
        Assert.Same(KeyboardCell(copy), KeyboardCell(rows[1]).navigation.selectOnDown);
        Assert.Same(KeyboardCell(rows[1]), KeyboardCell(copy).navigation.selectOnUp);
        Assert.Same(KeyboardCell(rows[0]), KeyboardCell(copy).navigation.selectOnDown);
        Assert.Same(KeyboardCell(copy), KeyboardCell(rows[0]).navigation.selectOnUp);
        Assert.Same(copy.GetComponentsInChildren<Selectable>(true)[1], KeyboardCell(copy).navigation.selectOnRight);
    }

    [Theory]
    [InlineData("PlayerPickUp,PlayerDrop,ChangeBait|Deselect,ScrollUp|Deselect", 2)]   // the fewest rows
    [InlineData("PlayerPickUp,ChangeBait|Deselect,ScrollUp", 0)]                     // a tie keeps the row's own column
    [InlineData("PlayerPickUp,PlayerDrop,ChangeBait||Deselect,ScrollUp", 2)]         // an empty column is skipped
    public void ControlsMenu_ChoosesTheColumn(string layout, int chosen)
    {
        Start();
        // '|' separates columns and ',' rows, and an empty column becomes an empty array. First
        // case: rows 3, 2 and 1, so the last column; second: 2 and 2, so ChangeBait's own column
        // 0.
        var columns = ShowMenu(Session.BuildMenu(layout.Split('|').Select(c => c.Split(',', StringSplitOptions.RemoveEmptyEntries)).ToArray()));
        Assert.NotNull(columns[chosen].Cast<Transform>().Last().GetComponent<HotbarRow>());
    }

    [Fact]
    public void ControlsMenu_LeavesAutomaticNavigationAlone()
    {
        Start();
        // Only selectOnDown survives the new Automatic navigation; after showing, rows[1] must
        // still lead down to rows[0], not to the copy.
        var column = Session.Menu.GetComponentsInChildren<LayoutGroup>(true)[1].transform;
        foreach (var s in column.GetComponentsInChildren<Selectable>(true))
            s.navigation = new Navigation { mode = Navigation.Mode.Automatic, selectOnDown = s.navigation.selectOnDown };
        var rows = ShowMenu(Session.Menu)[1].Cast<Transform>().ToArray();
        Assert.Same(KeyboardCell(rows[0]), KeyboardCell(rows[1]).navigation.selectOnDown);
    }

    [Theory]
    [InlineData("de", "Hotbar-Modifikator <size=75%>(halten)</size>", "Köder wechseln")]
    [InlineData("it", "Hotbar Modifier <size=75%>(hold)</size>", "Change bait")]   // no Italian: English
    public void Language_RelabelsTheCopyAndTheGameLeavesItAlone(string code, string copyLabel, string gameLabel)
    {
        Start();
        var columns = ShowMenu(Session.Menu);
        try
        {
            // Setting the locale refreshes enabled LocalizeStringEvents on active objects, and
            // showing the menu again re-runs OnEnable on its behaviours; finally restores English
            // because the locale is static.
            LocalizationSettings.SelectedLocale = Locale.CreateLocale(code);
            ShowMenu(Session.Menu);
            Assert.Equal(copyLabel, columns[1].Cast<Transform>().Last().GetComponentInChildren<TextMeshProUGUI>(true).text);
            Assert.Equal(gameLabel, columns[0].Cast<Transform>().Last().GetComponentInChildren<TextMeshProUGUI>(true).text);
        }
        finally { LocalizationSettings.SelectedLocale = Locale.CreateLocale("en"); }
    }
}
