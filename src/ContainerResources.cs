/*
 * Borrows resources from containers through another plugin, reached only by reflection. Initialize
 * resolves four of its methods once, on first use; when that plugin is absent or not the exact
 * version checked, the handles stay null and both entry points fall back to the player's own
 * inventory. Available adds carried and container counts, while WithSources finds containers for
 * the target's missing items, acquires leases on them and reports through the ready or failed
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BuildPieceSwap
{
    // Optional adapter for the audited exact 0.1.4 of Craft From Containers.
    internal static class ContainerResources
    {
        private static MethodInfo sources, count, acquire, owns;
        private static bool inspected;

        private static void Initialize()
        {
            if (inspected) return;
            // Set before any check, so the lookup runs at most once even when it returns early or
            // throws.
            inspected = true;
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("local.craftfromcontainers", out info)) return;
            if (info.Metadata.Version.ToString() != "0.1.4")
            {
                Plugin.Log.LogWarning("Container resource adapter requires the audited Craft From Containers 0.1.4.");
                return;
            }
            Assembly assembly = info.Instance.GetType().Assembly;
            Type index = assembly.GetType("CraftFromContainers.ContainerIndex");
            Type leases = assembly.GetType("CraftFromContainers.NetworkLeases");
            sources = AccessTools.Method(index, "GetSourcesFor", new Type[] { typeof(IEnumerable<string>) });
            count = AccessTools.Method(index, "Count",
                new Type[] { typeof(string), typeof(int), typeof(bool) });
            acquire = AccessTools.Method(leases, "Acquire", new Type[] {
                typeof(Player), typeof(List<Container>), typeof(Action), typeof(Action<string>) });
            owns = AccessTools.Method(leases, "Owns", new Type[] { typeof(Container) });
            if (sources == null || count == null || acquire == null || owns == null)
                throw new MissingMethodException("Craft From Containers adapter contract changed");
        }

        internal static int Available(Player player, string item)
        {
            Initialize();
            int local = player.GetInventory().CountItems(item);
            // Without the adapter only carried items count; with it, the total from the reflected
            // Count is added.
            return local + (count == null ? 0 :
                (int)count.Invoke(null, new object[] { item, -1, true }));
        }

        internal static void WithSources(Player player, Piece target,
            Action<List<Container>> ready, Action<string> failed)
        {
            try
            {
                Initialize();
                // An item is requested only when the carried amount falls short of GetAmount(1),
                // and duplicates across resource entries are collapsed.
                string[] items = target.m_resources
                    .Where(r => r.GetAmount(1) > player.GetInventory()
                        .CountItems(r.m_resItem.m_itemData.m_shared.m_name))
                    .Select(r => r.m_resItem.m_itemData.m_shared.m_name)
                    .Distinct().ToArray();
                // With nothing missing, or no adapter, ready runs at once with an empty list.
                if (items.Length == 0 || sources == null)
                {
                    ready(new List<Container>());
                    return;
                }
                // Sorting by the owner and then the ID of each container's ZDO gives a repeatable
                // order for the lease request.
                var containers = ((List<Container>)sources.Invoke(null, new object[] { items }))
                    .OrderBy(c => c.GetComponent<ZNetView>().GetZDO().m_uid.UserID)
                    .ThenBy(c => c.GetComponent<ZNetView>().GetZDO().m_uid.ID)
                    .ToList();
                if (containers.Count == 0) { failed(Texts.Get("resources")); return; }
                // Acquire receives a success callback and the caller's failed callback; on success
                // every container is rechecked as still existing and owned before ready runs.
                acquire.Invoke(null, new object[] { player, containers, (Action)delegate
                {
                    try
                    {
                        if (containers.Any(c => !c || !(bool)owns.Invoke(null, new object[] { c })))
                            throw new InvalidOperationException(Texts.Get("inventory_changed"));
                        ready(containers);
                    } catch (Exception error) { failed(error.Message); }
                }, failed });
            }
            catch (Exception error)
            { failed((error as TargetInvocationException)?.InnerException?.Message ?? error.Message); }
        }
    }
}
