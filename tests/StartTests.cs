using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BuildPieceSwap.Tests
{
    public class StartTests
    {
        [Fact]
        public void SwapFromTheStartReplacesThePieceAndReturnsTheOldMaterials()
        {
            using var game = new GameStart();
            game.Give("FineWood", 3);
            var pole = World.Place("wood_pole2", new Vector3(0, 0, 3), Quaternion.identity);
            var zdo = pole.GetComponent<ZNetView>().GetZDO();
            game.Swap(pole);
            Assert.Equal("darkwood_pole", GameStart.Instance(zdo).name.Replace("(Clone)", ""));
            Assert.Equal(1, game.Count("FineWood"));
            Assert.Equal(2, game.Count("Wood"));
            Assert.Equal("Piece replaced; old materials returned", UpgradeController.Status);
        }
    }
}
