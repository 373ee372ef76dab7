// The example's containers part: Craft From Containers 0.1.4, loaded with the plug-in at the start,
// lends a nearby chest's items to the overlay's counts and to the swap.
using System;
using UnityEngine;

/// <summary>
/// Shows a chest near the player paying part of a swap's cost. It places a wooden chest two metres
/// to the player's left, puts three RoundLog in it, and makes the player look at the given piece
/// with Alt held. It then turns the wheel one step down, clicks, and waits with Program.Settle.
/// Both inventories, the selected piece, its requirements and the status are printed before and
/// after.
/// </summary>
static class Containers
{
    internal static void Run(Player player, GameObject piece)
    {
        Program.Section("Containers: a chest near the player holds the part of the cost the inventory lacks");
        var chest = World.Place("piece_chest_wood", new Vector3(-2, 0, 0), Quaternion.identity).GetComponent<Container>();
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RoundLog"), 3);
        // Save writes the chest's inventory into its ZDO under the items key, so the logs are held
        // in the world data and not only in the live object.
        chest.Save();
        player.transform.position = Vector3.zero;
        player.m_lookAt = piece.transform.position;
        // Alt goes down and two frames run before the wheel step, the same order Program.Main uses
        // to bring up the overlay.
        Input.SetKey(KeyCode.LeftAlt, true);
        Program.Frames(2);
        Input.Scroll(-1f);
        Program.Frames(1);
        Console.WriteLine("inventory: " + Program.Items(player.GetInventory()));
        Console.WriteLine("chest before: " + Program.Items(chest.GetInventory()));
        Console.WriteLine("selected: " + Program.Text("SelectedPrefab"));
        foreach (var line in Program.Text("BuildingRequirements").Split('\n')) Console.WriteLine("  needs: " + line);
        Input.ClickMouseButton(0);
        Program.Settle();
        Console.WriteLine("status: " + Program.Text("OperationStatus"));
        Console.WriteLine("inventory after: " + Program.Items(player.GetInventory()));
        Console.WriteLine("chest after: " + Program.Items(chest.GetInventory()));
        // Releasing Alt and running a frame leaves the next part starting with the overlay closed.
        Input.SetKey(KeyCode.LeftAlt, false);
        Program.Frames(1);
    }
}
