/*
 * Runs one local swap of a scaled, damaged wood_pole2 into darkwood_pole and checks what carries
 * over. The new object's health matches the ZDO's stored value, the scale stays at 1.5, a
 * placement effect plays, two FineWood are taken and two Wood come back.
 */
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
            pole.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
            pole.GetComponent<WearNTear>().Damage(new HitData { m_damage = 80f });
            var zdo = pole.GetComponent<ZNetView>().GetZDO();
            game.Swap(pole);
            var swapped = GameStart.Instance(zdo);
            Assert.Equal("darkwood_pole", swapped.name.Replace("(Clone)", ""));
            Assert.Equal(swapped.GetComponent<WearNTear>().m_health, zdo.GetFloat(ZDOVars.s_health));
            Assert.Equal(new Vector3(1.5f, 1.5f, 1.5f), swapped.transform.localScale);
            Assert.True(GameStart.Find("vfx_Place_wood(Clone)").activeSelf);
            Assert.Equal(1, game.Count("FineWood"));
            Assert.Equal(2, game.Count("Wood"));
            Assert.Equal("Piece replaced; old materials returned", UpgradeController.Status);
        }
    }
}
