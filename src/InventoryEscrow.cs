/*
 * Moves a replacement piece's build cost into escrow and later either refunds the old piece's
 * recipe or returns the escrowed items. Reserve first makes a trial run on copies of the player's
 * and containers' inventories, then takes the real items and stores the escrow inside a
 * PendingPayment in the player's custom data. Settle runs when the swap ends, again trying the
 * change on a copy before touching the live inventory. Every inventory snapshot and the escrow
 * itself are Base64 ZPackage strings made by Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BuildPieceSwap.Core;

namespace BuildPieceSwap;

internal static class InventoryEscrow
{
    /// <summary>
    /// True when the player has the no-cost cheat on or the global key returned by the piece's
    /// FreeBuildKey method is set.
    /// </summary>
    internal static bool FreeCost(Player player, Piece piece) =>
        player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(Native.Call<GlobalKeys>(piece, "FreeBuildKey"));
    /// <summary>
    /// Copy, the rollback snapshots and the stored escrow all use this Base64 format.
    /// </summary>
    internal static string Save(Inventory inventory) { var pkg = new ZPackage(); inventory.Save(pkg); return pkg.GetBase64(); }

    /// <summary>
    /// Round-trips through Save into a new inventory of the same size, so trial runs can change it
    /// without touching the original.
    /// </summary>
    static Inventory Copy(Inventory original)
    {
        var copy = new Inventory("BuildPieceSwap escrow", null, original.GetWidth(), original.GetHeight());
        copy.Load(new ZPackage(Save(original)));
        return copy;
    }

    /// <summary>
    /// Builds a new escrow inventory sized like the first source and returns it. Stacks are drained
    /// by source order, then row, then column: with 5 wanted and stacks of 3 and 4, it moves 3,
    /// then 2, leaving 2 behind.
    /// </summary>
    static Inventory Take(IReadOnlyList<Inventory> inventories, Piece cost)
    {
        var reserved = new Inventory("BuildPieceSwap escrow", null, inventories[0].GetWidth(), inventories[0].GetHeight());
        foreach (var input in cost.m_resources)
        {
            var wanted = input.GetAmount(1);
            // Ingredients with no positive amount cost nothing.
            if (wanted <= 0) continue;
            if (!input.m_resItem) throw new InvalidOperationException(Texts.Get("bad_recipe"));
            var itemName = input.m_resItem.m_itemData.m_shared.m_name;
            // MaterialRules decides matches using each stack's world level and the game's, so a
            // stack need not have exactly this item name.
            var stacks = inventories.SelectMany((source, order) => source.GetAllItems()
                    .Where(i => MaterialRules.Matches(i.m_shared.m_name, i.m_worldLevel, itemName, Game.m_worldLevel))
                    .Select(item => (source, order, item)))
                .OrderBy(s => s.order).ThenBy(s => s.item.m_gridPos.y).ThenBy(s => s.item.m_gridPos.x).ToArray();
            // Checked before any move, so a shortage leaves this ingredient's stacks untouched,
            // though earlier ingredients may already be moved.
            if (stacks.Sum(s => s.item.m_stack) < wanted) throw new InvalidOperationException(Texts.Get("resources"));
            foreach (var (source, _, entry) in stacks)
            {
                // Once the full amount is moved, the remaining stacks are left alone.
                var move = Math.Min(wanted, entry.m_stack); if (move == 0) break;
                // The escrowed clone holds only the moved count and is never equipped.
                var clone = entry.Clone(); clone.m_stack = move; clone.m_equipped = false;
                if (!reserved.AddItem(clone) || !source.RemoveItem(entry, move)) throw new InvalidOperationException(Texts.Get("inventory_changed"));
                wanted -= move;
            }
            if (wanted != 0) throw new InvalidOperationException(Texts.Get("resources"));
        }
        return reserved;
    }

    /// <summary>
    /// Puts the old piece's recipe into the inventory. Nothing is added while its free-build key is
    /// set, and entries that are not recoverable are skipped. An entry that cannot be added throws.
    /// </summary>
    static void AddRecipe(Inventory inventory, Piece old)
    {
        // While that key is set nothing is refunded, since no cost was paid for the piece.
        if (ZoneSystem.instance.GetGlobalKey(Native.Call<GlobalKeys>(old, "FreeBuildKey"))) return;
        foreach (var cost in old.m_resources)
        {
            var wanted = cost.GetAmount(1);
            if (wanted <= 0 || !cost.m_recover) continue;
            if (!cost.m_resItem || !inventory.AddItem(cost.m_resItem.gameObject, wanted))
                throw new InvalidOperationException(Texts.Get("space"));
        }
    }

    /// <summary>
    /// Loads the stored escrow into a scratch inventory of the target's size and adds clones in
    /// grid order. A failure throws after earlier items may already be added.
    /// </summary>
    static void AddEscrow(Inventory inventory, PendingPayment pending)
    {
        var escrow = new Inventory("BuildPieceSwap escrow", null, inventory.GetWidth(), inventory.GetHeight());
        escrow.Load(new ZPackage(pending.Escrow));
        foreach (var item in escrow.GetAllItemsInGridOrder()) if (!inventory.AddItem(item.Clone())) throw new InvalidOperationException(Texts.Get("space"));
    }

    internal static void Reserve(Player player, PendingPayment pending, Action completed, Action<string> failed)
    {
        // Only one payment may be outstanding at a time. The free-build flag set here decides
        // whether containers are gathered at all, and it is computed again once the sources are
        // bound.
        if (PendingPayment.Read(player) != null) throw new InvalidOperationException(Texts.Get("pending"));
        pending.FreeBuild = FreeCost(player, Catalog.Pieces[pending.To]);
        Action<List<Container>> withBoundSources = containers =>
        {
            using (new OperationTiming("reserve available resources"))
            {
                // Rechecked after binding: the local player is alive, the network is still
                // reserving this payment, the world is the same, and no payment was stored
                // meanwhile.
                if (!(player && player == Player.m_localPlayer && !player.IsDead() && Network.IsReserving(pending)
                    && ZNet.instance && pending.World == ZNet.instance.GetWorldUID())
                    || PendingPayment.Read(player) != null) throw new InvalidOperationException(Texts.Get("inventory_changed"));
        pending.FreeBuild = FreeCost(player, Catalog.Pieces[pending.To]);
        pending.IgnoreStation = player.NoCostCheat();
        var sources = new List<Inventory> { player.GetInventory() };
        sources.AddRange(containers.Select(c => c.GetInventory()));
        // Trial on copies: taking the cost and adding back the old recipe must both succeed before
        // any real inventory changes.
        var copies = sources.Select(Copy).ToArray();
        var oldPiece = Catalog.Pieces[pending.From]; var newPiece = Catalog.Pieces[pending.To];
        if (!pending.FreeBuild) Take(copies, newPiece);
        AddRecipe(copies[0], oldPiece);
        // Taken before the real Take so the catch block can restore every source.
        var originals = sources.Select(Save).ToArray();
        try
        {
            // A free build escrows an empty 1x1 inventory, so a later return adds nothing.
            pending.Escrow = Save(pending.FreeBuild ? new Inventory("BuildPieceSwap escrow", null, 1, 1) : Take(sources, newPiece));
            player.m_customData[PendingPayment.Key] = pending.Encode();
            foreach (var container in containers) Native.Call<object>(container, "Save");
        }
        catch
        {
            // Each rollback step has its own try so one failure does not stop the rest, and the
            // original exception is rethrown afterwards.
            player.m_customData.Remove(PendingPayment.Key);
            for (var i = 0; i < sources.Count; i++)
                try { sources[i].Load(new ZPackage(originals[i])); } catch (Exception e) { Plugin.Log.LogError("Inventory rollback notification failed: " + e); }
            foreach (var container in containers)
                try { Native.Call<object>(container, "Save"); } catch (Exception e) { Plugin.Log.LogError("Container rollback publication failed: " + e); }
            try { Native.Call<object>(player, "EquipInventoryItems"); } catch (Exception e) { Plugin.Log.LogError("Equipment rollback notification failed: " + e); }
            throw;
        }
        completed();
            }
        };
        // A free build uses no containers and runs at once, with any exception passed to failed as
        // its message.
        if (pending.FreeBuild) { try { withBoundSources(new List<Container>()); } catch (Exception e) { failed(e.Message); } }
        else ContainerResources.WithSources(player, Catalog.Pieces[pending.To], withBoundSources, failed);
    }

    /// <summary>
    /// A committed swap adds back the old piece's recipe, and a cancelled one returns the escrow.
    /// Returns false and keeps the stored payment when this cannot be done.
    /// </summary>
    internal static bool Settle(Player player, PendingPayment pending, bool committed)
    {
        using (new OperationTiming("settle resources"))
        {
        var live = player.GetInventory();
        var copy = Copy(live);
        Action<Inventory> apply = inventory =>
        {
            if (committed) AddRecipe(inventory, Catalog.Pieces[pending.From]);
            else AddEscrow(inventory, pending);
        };
        // A failure on the copy is reported as lack of space while the live inventory stays
        // unchanged.
        try { apply(copy); }
        catch { UpgradeController.Status = Texts.Get("space"); return false; }
        var original = Save(live);
        try
        {
            apply(live);
            // The stored payment is removed only after the live change succeeds.
            player.m_customData.Remove(PendingPayment.Key);
            return true;
        }
        catch (Exception error)
        {
            // Restores the snapshot, stores the payment again and re-equips items, so the escrow
            // can still be settled later.
            live.Load(new ZPackage(original));
            player.m_customData[PendingPayment.Key] = pending.Encode();
            Native.Call<object>(player, "EquipInventoryItems");
            UpgradeController.Status = error.Message;
            Plugin.Log.LogError("Inventory settlement retained escrow: " + error);
            return false;
        }
        }
    }
}
