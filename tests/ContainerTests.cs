using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BuildPieceSwap.Tests
{
    /// <summary>The adapter inspects once per process; each test starts and ends with it uninspected.</summary>
    public sealed class ContainerTests : IDisposable
    {
        public ContainerTests() => Dispose();

        public void Dispose()
        {
            foreach (var handle in new[] { "sources", "count", "acquire", "owns" }) AccessTools.Field(typeof(ContainerResources), handle).SetValue(null, null);
            AccessTools.Field(typeof(ContainerResources), "inspected").SetValue(null, false);
        }

        static GameStart Start(Action plugins) => new GameStart(beforeWorld: plugins);

        /// <summary>A chest near the player holding 3 core wood; the player holds 1 and the log pole needs 2.</summary>
        static (Container Chest, GameObject Pole) Setup(GameStart game)
        {
            game.Give("RoundLog", 1);
            var chest = World.Place("piece_chest_wood", new Vector3(-2, 0, 0), Quaternion.identity).GetComponent<Container>();
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RoundLog"), 3);
            chest.Save();
            return (chest, World.Place("wood_pole2", new Vector3(0, 0, 3), Quaternion.identity));
        }

        static string Requirements() => GameStart.Find("BuildingRequirements").GetComponent<TMPro.TMP_Text>().text;

        [Fact]
        public void SwapWithCraftFromContainersCountsAndTakesTheShortfallFromANearbyChest()
        {
            using var game = Start(() => Chainloader.Load(typeof(CraftFromContainers.Plugin)));
            var (chest, pole) = Setup(game);
            var zdo = pole.GetComponent<ZNetView>().GetZDO();
            game.Swap(pole, wheelSteps: 1, frames: 0);
            Assert.Equal("Core wood: 4 / 2", Requirements());
            game.Frames(120);
            Assert.Equal("wood_pole_log", GameStart.Instance(zdo).name.Replace("(Clone)", ""));
            Assert.Equal("Piece replaced; old materials returned", UpgradeController.Status);
            Assert.Equal(0, game.Count("RoundLog"));
            var saved = new Inventory("saved", null, 5, 2);
            saved.Load(new ZPackage(chest.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items)));
            Assert.Equal(2, saved.CountItems("$item_roundlog"));
        }

        [Fact]
        public void WithoutTheAuditedVersionOnlyTheInventoryCounts()
        {
            var other = new PluginInfo { Metadata = new BepInPlugin("local.craftfromcontainers", "x", "0.1.5") };
            foreach (var plugins in new Action[] { null, () => Chainloader.PluginInfos[other.Metadata.GUID] = other })
            {
                Dispose();
                using var game = Start(plugins);
                var (chest, pole) = Setup(game);
                var zdo = pole.GetComponent<ZNetView>().GetZDO();
                game.Swap(pole, wheelSteps: 1);
                Assert.Equal("Core wood: 1 / 2", Requirements());
                Assert.Equal("wood_pole2", GameStart.Instance(zdo).name.Replace("(Clone)", ""));
                Assert.Equal("Resources and a suitable crafting station required", UpgradeController.Status);
                Assert.Equal(3, chest.GetInventory().CountItems("$item_roundlog"));
                Assert.Equal(plugins != null, game.Log.ToString().Contains("requires the audited Craft From Containers 0.1.4"));
            }
        }

        [Fact]
        public void AContainerLostBeforeTheLeaseCallsBackFailsTheSources()
        {
            using var game = Start(() => Chainloader.Load(typeof(CraftFromContainers.Plugin)));
            var (chest, _) = Setup(game);
            List<Container> bound = null;
            string reason = null;
            ContainerResources.WithSources(game.Player, Catalog.Pieces["wood_pole_log".GetStableHashCode()], c => bound = c, r => reason = r);
            Assert.Null(reason);
            ZNetScene.instance.Destroy(chest.gameObject);
            game.Frames(1);
            Assert.Null(bound);
            Assert.Equal("A container is gone", reason);
        }
    }
}
