// The host's part: sets up the stand-in game with the items named on the command line, loads the plug-in as
// BepInEx does, then runs the commands on standard input and prints the hotbar after each.
using System.Globalization;
using EasyHotbarOrganization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using TMPro;

// --client makes the local player a client; --client=SECONDS, one whose host answers that much later.
var client = args.FirstOrDefault(a => a.StartsWith("--client"));
var items = args.Where(a => !a.StartsWith("--")).ToArray();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Session.Start(client == null, items.Length > 0 ? items : new[] { "Rod", "Lantern", "Bait" });
if (client != null && client.Contains('=')) Server.Instance.Delay = Seconds(client.Split('=')[1]);
PrintHotbar();

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length == 0) continue;
    var arg = parts.Length > 1 ? parts[1] : "";
    switch (parts[0])
    {
        case "press": InputSystem.Press(arg); break;
        case "release": InputSystem.Release(arg); break;
        case "wait": Host.Run(Seconds(arg)); break;
        case "menu":
            Session.Menu.SetActive(false);
            Session.Menu.SetActive(true);
            Host.Frame();
            PrintMenu();
            break;
        case "lang": LocalizationSettings.SelectedLocale = Locale.CreateLocale(arg); break;
        default:
            Console.WriteLine("commands: press PATH, release PATH, wait SECONDS, menu, lang CODE");
            continue;
    }
    PrintHotbar();
}

static float Seconds(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static void PrintHotbar()
{
    var inventory = Player.LocalPlayer.Inventory;
    var slots = Enumerable.Range(0, 9).Select(i => $"{i + 1}:{(inventory._items.TryGetValue((byte)i, out var item) && item ? item.name : "-")}");
    var held = Player.LocalPlayer.Holding.HeldItem;
    Console.WriteLine($"hotbar {string.Join(" ", slots)} | selected {(inventory.LocalCurSlot < 0 ? "none" : inventory.LocalCurSlot + 1)} | in hand {(held ? held.name : "nothing")}");
}

// Each column's rows: the label, what each cell shows, and where the keyboard cell leads up and down.
static void PrintMenu()
{
    foreach (Transform column in Session.Menu.transform.GetComponentInChildren<LayoutGroup>(false).transform.parent)
    {
        Console.WriteLine($"{column.name}:");
        foreach (Transform row in column)
        {
            var cells = row.GetComponentsInChildren<RebindActionUI>(false);
            var nav = row.GetComponentInChildren<Selectable>(false).navigation;
            Console.WriteLine($"  {row.GetComponentInChildren<TextMeshProUGUI>(false).text} | {string.Join(" | ", cells.Select(c => c.bindingText.text))}"
                + $" | up {nav.selectOnUp?.transform.parent.name}, down {nav.selectOnDown?.transform.parent.name}");
        }
    }
}
