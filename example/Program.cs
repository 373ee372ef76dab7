// The example plays the game's part through the stand-ins in stubs/: it starts the game as the mod
// loader would, loads the plug-in, starts a listen-server world, and acts as the player does. It
// prints what the game shows and what the plug-in logs.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static int Main(string[] args)
    {
        // Each process gets its own config folder under the temp directory, which also holds the
        // world saves. The folder is deleted at the end of a full run, so runs side by side share
        // no files.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "BuildPieceSwap-example-" + Environment.ProcessId);
        // "--version X" sets the game version that the plug-ins see while loading. Any other
        // arguments leave the stub's default version.
        if (args.Length == 2 && args[0] == "--version") global::Version.Current = args[1];

        Section("Load: the mod loader loads the plug-in on game version " + global::Version.GetVersionString());
        Chainloader.Load(typeof(BuildPieceSwap.Plugin));
        Chainloader.Load(typeof(CraftFromContainers.Plugin));
        // Only on game version 1.0.21 does the run go on past loading. On any other version it
        // ends here with exit code 0, after printing only what the plug-ins did while loading.
        if (global::Version.Current != "1.0.21") return 0;

        Section("World journal: recovery records left by an earlier run");
        // Leave runs before World.Start and Load runs after it, so the records are in place when
        // the world starts and can be replayed then.
        Journal.Leave();

        Section("Catalogue: the world starts and its routed RPC appears");
        // The world save lives in the per-process folder. RemotePeers later starts the client's
        // world with client.db in the same folder.
        World.Start(savePath: Path.Combine(Paths.ConfigPath, "world.db"));
        Journal.Load();
        Frames(3);

        Section("World journal: replayed as the world started, checkpointed by a world save");
        Journal.Replayed();

        Section("Gesture and overlay: hammer in hand, looking at a placed piece, Alt held");
        var player = World.SpawnPlayer(new Vector3(0, 0, 0));
        World.EquipHammer(player);
        foreach (var (item, amount) in new[] { ("Wood", 20), ("FineWood", 3), ("RoundLog", 1) })
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        // The workbench stands 4 m from the player and the pole. Every stub piece except the
        // workbench names it as its station, and its build range is 20 m.
        World.Place("piece_workbench", new Vector3(4, 0, 0), Quaternion.identity);
        // The 90° turn and the 1.5 scale give the piece something besides its prefab for the swap
        // to keep or lose. Describe prints scale and position before and after.
        var pole = World.Place("wood_pole2", new Vector3(0, 0, 3), Quaternion.Euler(0, 90, 0));
        pole.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
        player.m_lookAt = pole.transform.position;
        Frames(3);
        // The hover name is printed before Alt, so it can be compared with the overlay's later
        // "hover name shown" line.
        Console.WriteLine("hover name before Alt: \"" + Hud.instance.m_hoverName.text + "\" shown=" + Hud.instance.m_hoverName.enabled);
        Input.SetKey(KeyCode.LeftAlt, true);
        Frames(3);
        Overlay();
        Console.WriteLine("ghost shown=" + Ghost().activeSelf + "; camera distance " + GameCamera.instance.m_distance);
        // Alt is held here, so the wheel step goes to the overlay. Printing the camera distance
        // before and after shows whether the camera moved as well.
        Input.Scroll(-1f);
        Frames(1);
        Console.WriteLine("after one wheel step down:");
        Overlay();
        Console.WriteLine("camera distance while Alt is held: " + GameCamera.instance.m_distance);
        Input.SetKey(KeyCode.LeftAlt, false);
        // The wheel turns up only after Alt is released, so the last distance printed shows the
        // wheel acting on the camera again.
        Input.Scroll(1f);
        Frames(2);
        Console.WriteLine("Alt released: ghost shown=" + Ghost().activeSelf + ", overlay shown=" + Shown("BuildPieceSwapCarousel") +
            ", hover name \"" + Hud.instance.m_hoverName.text + "\" shown=" + Hud.instance.m_hoverName.enabled + ", camera distance " + GameCamera.instance.m_distance);
        // Alt, pressed again just below, stays held through the swap click and the refused swap.
        // It is released only after the refused swap.
        Localization.instance.SetLanguage("Russian");
        Input.SetKey(KeyCode.LeftAlt, true);
        Frames(2);
        Console.WriteLine("In Russian:");
        Overlay();
        Localization.instance.SetLanguage("English");

        Section("Swap on the listen server: a left click on the selection");
        Console.WriteLine("inventory before: " + Items(player.GetInventory()));
        Console.WriteLine("piece before: " + Describe(pole));
        // The ZDO is kept before the click because the object after the swap is looked up through
        // it with FindInstance. The variable pole is not used again.
        var zdo = pole.GetComponent<ZNetView>().GetZDO();
        Input.ClickMouseButton(0);
        Settle();
        var swapped = ZNetScene.instance.FindInstance(zdo).gameObject;
        Console.WriteLine("inventory after: " + Items(player.GetInventory()));
        Console.WriteLine("piece after: " + Describe(swapped));
        // The stub's effect prefabs are inactive, and EffectList.Create activates each copy it
        // spawns. So only effects played by placements are counted.
        Console.WriteLine("placement effects played: " + Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name.StartsWith("vfx_Place_") && g.activeSelf));
        Console.WriteLine("status: " + Text("OperationStatus"));

        Section("A refused swap: the player stands too far away");
        // The pole stands at z = 3, so a player at z = -12 is 15 m from it.
        player.transform.position = new Vector3(0, 0, -12);
        player.m_lookAt = swapped.transform.position;
        Frames(2);
        Input.ClickMouseButton(0);
        Settle();
        Console.WriteLine("status: " + Text("OperationStatus"));
        Console.WriteLine("piece: " + Describe(ZNetScene.instance.FindInstance(zdo).gameObject));
        Input.SetKey(KeyCode.LeftAlt, false);
        Frames(1);

        Containers.Run(player, swapped);
        RemotePeers.Run();
        EngineLoop.Reset();
        Directory.Delete(Paths.ConfigPath, true);
        return 0;
    }

    internal static void Section(string title) => Console.WriteLine(Environment.NewLine + "== " + title);
    internal static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }

    /// <summary>Runs frames until the status line stops changing from "Waiting for server".</summary>
    internal static void Settle()
    {
        // The wait is capped at 900 frames, which is 15 seconds at 60 frames a second. The check
        // starts only once i > 2, so at least four frames always run before an earlier status can
        // end the wait.
        for (int i = 0; i < 60 * 15; i++)
        {
            EngineLoop.Frame();
            // Both the English and the Russian waiting texts are checked. A missing status object
            // gives "", which also ends the wait.
            if (i > 2 && Text("OperationStatus") != "Waiting for server" && Text("OperationStatus") != "Ожидание сервера") break;
        }
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects, which is why Shown checks
    /// activeInHierarchy. When several objects share a name, the last one found is used.
    /// </summary>
    static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<GameObject>().LastOrDefault(g => g.name == name);
    static bool Shown(string name) { var go = Find(name); return go && go.activeInHierarchy; }
    internal static string Text(string name) { var go = Find(name); return go ? go.GetComponent<TMP_Text>().text : ""; }
    static GameObject Ghost() => Find("PlacementGhost");

    /// <summary>
    /// Stacks are listed row by row, left to right, with their names localized, for example "Wood
    /// x20, Fine wood x3".
    /// </summary>
    internal static string Items(Inventory inventory) => string.Join(", ", inventory.GetAllItemsInGridOrder()
        .Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack));

    static string Describe(GameObject piece)
    {
        var view = piece.GetComponent<ZNetView>();
        // Health is printed twice: as a percentage from WearNTear, and as the raw value in the
        // ZDO. The raw value is -1 when the ZDO holds no health entry.
        return piece.name.Replace("(Clone)", "") + " \"" + Localization.instance.Localize(piece.GetComponent<Piece>().m_name) + "\" health " +
            (piece.GetComponent<WearNTear>().GetHealthPercentage() * 100f).ToString("F0") + "% (" + view.GetZDO().GetFloat(ZDOVars.s_health, -1f) +
            ") scale " + piece.transform.localScale + " position " + piece.transform.position;
    }

    /// <summary>Prints the overlay as the player sees it: slots, border, name, requirements, status.</summary>
    internal static void Overlay()
    {
        if (!Shown("BuildPieceSwapCarousel")) { Console.WriteLine("  overlay hidden"); return; }
        for (int i = 0; i < 3; i++)
        {
            var slot = Find("Slot" + i);
            if (!slot || !slot.activeSelf) { Console.WriteLine("  slot " + i + ": empty"); continue; }
            var icon = slot.transform.Find("PrefabIcon").GetComponent<Graphic>();
            // Only the even-indexed vertices are printed, one of each pair, as the alphas along x.
            var alphas = icon.mesh.Vertices.Where((v, n) => n % 2 == 0).Select(v => v.Color.a.ToString("0.##"));
            // Inactive children are included (true), so ", border" is printed whenever a
            // SelectionBorder image exists in the slot, even a hidden one.
            var borders = slot.GetComponentsInChildren<Image>(true).Count(b => b.name == "SelectionBorder");
            Console.WriteLine("  slot " + i + ": icon " + IconName(icon) + ", alpha along x " + string.Join(" ", alphas) + (borders > 0 ? ", border" : ""));
        }
        Console.WriteLine("  name: " + Text("SelectedPrefab"));
        foreach (var line in Text("BuildingRequirements").Split('\n')) Console.WriteLine("  needs: " + line);
        Console.WriteLine("  status: " + Text("OperationStatus"));
        Console.WriteLine("  hover name shown: " + Hud.instance.m_hoverName.enabled);
        var hint = Find("BuildPieceSwapHint");
        Console.WriteLine("  key hint row: " + (hint && hint.activeInHierarchy ? string.Join(" ", hint.GetComponentsInChildren<TMP_Text>().Select(t => "[" + t.text + "]")) : "hidden"));
    }

    /// <summary>
    /// The field named Sprite on the graphic's runtime type is read by reflection. The result is
    /// "none" when there is no such field or it holds no sprite.
    /// </summary>
    static string IconName(Graphic icon) => icon.GetType().GetField("Sprite")?.GetValue(icon) is Sprite sprite ? sprite.name : "none";
}
