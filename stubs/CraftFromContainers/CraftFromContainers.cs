// Stand-in for the optional plug-in Craft From Containers 0.1.4 (CraftFromContainers.dll): the
// containers near the local player as resource sources, their item counts, network leases on them,
// and building that counts their items. Plain working replacement for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainers
{
    [BepInPlugin("local.craftfromcontainers", "Craft From Containers", "0.1.4")]
    public class Plugin : BaseUnityPlugin
    {
        Harmony harmony;

        void Awake()
        {
            harmony = new Harmony("local.craftfromcontainers");
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) }),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(CountContainers)));
        }

        void Update() => NetworkLeases.Grant();

        void OnDestroy() { harmony.UnpatchSelf(); NetworkLeases.Clear(); }

        /// <summary>Building also counts the local player's nearby containers; the station check stays.</summary>
        static void CountContainers(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result || mode != Player.RequirementMode.CanBuild || __instance != Player.m_localPlayer) return;
            if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)) return;
            __result = piece.m_resources.All(r => __instance.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)
                + ContainerIndex.Count(r.m_resItem.m_itemData.m_shared.m_name, -1, true) >= r.GetAmount(1));
        }
    }

    /// <summary>The placed containers within Range of the local player.</summary>
    public static class ContainerIndex
    {
        public static float Range = 10f;

        static IEnumerable<Container> Nearby()
        {
            var player = Player.m_localPlayer;
            if (!player) return Enumerable.Empty<Container>();
            return UnityEngine.Object.FindObjectsOfType<Container>().Where(c => c.GetComponent<ZNetView>().IsValid()
                && Vector3.Distance(c.transform.position, player.transform.position) <= Range);
        }

        public static List<Container> GetSourcesFor(IEnumerable<string> items)
        {
            var names = new HashSet<string>(items);
            return Nearby().Where(c => c.GetInventory().GetAllItems().Any(i => names.Contains(i.m_shared.m_name))).ToList();
        }

        public static int Count(string item, int quality, bool matchWorldLevel) =>
            Nearby().Sum(c => c.GetInventory().CountItems(item, quality, matchWorldLevel));
    }

    /// <summary>
    /// Claims containers for a player. A claim takes a round trip: it is granted on the plug-in's
    /// next Update, when every container still exists and no other peer owns it; the claim holds
    /// while this peer owns the container's ZDO.
    /// </summary>
    public static class NetworkLeases
    {
        static readonly List<(List<Container> Containers, Action Ready, Action<string> Failed)> requests = new List<(List<Container>, Action, Action<string>)>();
        static readonly HashSet<Container> held = new HashSet<Container>();

        public static void Acquire(Player player, List<Container> containers, Action ready, Action<string> failed) =>
            requests.Add((containers.ToList(), ready, failed));

        public static bool Owns(Container container) =>
            container && held.Contains(container) && container.GetComponent<ZNetView>().IsOwner();

        internal static void Grant()
        {
            var due = requests.ToArray();
            requests.Clear();
            foreach (var (containers, ready, failed) in due)
            {
                if (containers.Any(c => !c || !c.GetComponent<ZNetView>().IsValid())) { failed("A container is gone"); continue; }
                if (containers.Any(c => c.GetComponent<ZNetView>().GetZDO().GetOwner() is long owner && owner != 0 && owner != ZNet.GetUID()))
                { failed("A container is in use by another player"); continue; }
                foreach (var container in containers) { container.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.GetUID()); held.Add(container); }
                ready();
            }
        }

        internal static void Clear() { requests.Clear(); held.Clear(); }
    }
}
