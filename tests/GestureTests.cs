using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BuildPieceSwap.Tests
{
    public class GestureTests
    {
        static string Name(int id) => Catalog.Pieces[id].name;
        static string Text(string name) => GameStart.Find(name).GetComponent<TMP_Text>().text;
        static GameObject Ghost => GameStart.Find("PlacementGhost");

        /// <summary>Places a wood pole in front of the player, looks at it and holds Alt.</summary>
        static GameObject AltOverPole(GameStart game)
        {
            var pole = World.Place("wood_pole2", new Vector3(0, 0, 3), Quaternion.identity);
            game.Player.m_lookAt = pole.transform.position;
            game.Frames(1);
            Input.SetKey(KeyCode.LeftAlt, true);
            game.Frames(2);
            return pole;
        }

        [Fact]
        public void AltOverAPlacedPieceHidesTheGhostAndOffersTheKnownReplacements()
        {
            using var game = new GameStart();
            var pole = AltOverPole(game);
            game.Player.m_lookAt = new Vector3(0, 0.5f, 3);
            game.Frames(1);
            Assert.False(Ghost.activeSelf);
            Assert.False(GameStart.Find("PlacementMarker").activeSelf);
            Assert.Equal(pole.transform.position, Ghost.transform.position);
            Assert.Equal(new[] { "darkwood_pole", "wood_pole_log", "woodiron_pole" }, UpgradeController.Options.Select(Name));
            Input.SetKey(KeyCode.LeftAlt, false);
            game.Frames(1);
            Assert.True(Ghost.activeSelf);
            Assert.Equal(new Vector3(0, 0.5f, 3), Ghost.transform.position);
        }

        [Fact]
        public void WheelWrapsTheSelectionWithoutZoomAndAConfirmedChoiceLastsUntilTheHammerIsPutAway()
        {
            using var game = new GameStart();
            AltOverPole(game);
            float distance = GameCamera.instance.m_distance;
            Input.Scroll(1f);
            game.Frames(1);
            Assert.Equal("woodiron_pole", Name(UpgradeController.Selected));
            Assert.Equal(distance, GameCamera.instance.m_distance);
            Input.ClickMouseButton(0);
            game.Frames(1);
            Assert.Equal("Resources and a suitable crafting station required", UpgradeController.Status);
            Input.SetKey(KeyCode.LeftAlt, false);
            game.Frames(1);
            Input.SetKey(KeyCode.LeftAlt, true);
            game.Frames(1);
            Assert.Equal("woodiron_pole", Name(UpgradeController.Selected));
            var hammer = game.Player.GetInventory().GetAllItems().Single(i => i.m_equipped);
            game.Player.UnequipItem(hammer);
            game.Frames(1);
            Assert.False(UpgradeController.Visible);
            Input.SetKey(KeyCode.LeftAlt, false);
            game.Player.EquipItem(hammer);
            game.Frames(1);
            Assert.True(Ghost.activeSelf);
            Input.SetKey(KeyCode.LeftAlt, true);
            game.Frames(1);
            Assert.Equal("darkwood_pole", Name(UpgradeController.Selected));
            Input.SetKey(KeyCode.LeftAlt, false);
            Input.Scroll(-1f);
            game.Frames(1);
            Assert.Equal(distance + 1, GameCamera.instance.m_distance);
        }

        [Fact]
        public void OverlayShowsSlotsNameCostsAndStatusWhileTheHealthBarShows()
        {
            using var game = new GameStart();
            game.Give("FineWood", 3);
            AltOverPole(game);
            Assert.True(GameStart.Find("BuildPieceSwapCarousel").activeSelf);
            Assert.Equal(new[] { "darkwood_pole_icon", "wood_pole_log_icon", "woodiron_pole_icon" },
                Enumerable.Range(0, 3).Select(i => GameStart.Find("Slot" + i).transform.Find("PrefabIcon").GetComponent<CarouselIcon>().Sprite.name));
            Assert.Equal(new[] { 4, 0, 0 }, Enumerable.Range(0, 3).Select(i => GameStart.Find("Slot" + i).GetComponentsInChildren<Image>(true).Count(b => b.name == "SelectionBorder")));
            Assert.Equal("Darkwood pole", Text("SelectedPrefab"));
            Assert.Equal("Fine wood: 3 / 2", Text("BuildingRequirements"));
            Assert.Equal("", Text("OperationStatus"));
            Assert.False(Hud.instance.m_hoverName.enabled);
            Input.Scroll(1f);
            game.Frames(1);
            Assert.Equal("Wood: 0 / 2\nIron: 0 / 1", Text("BuildingRequirements"));
            Input.ClickMouseButton(0);
            game.Frames(1);
            Assert.Equal("Resources and a suitable crafting station required", Text("OperationStatus"));
            game.Player.m_noPlacementCost = true;
            Localization.instance.SetLanguage("Russian");
            game.Frames(1);
            Assert.Equal("Столб из дерева и железа", Text("SelectedPrefab"));
            Assert.Equal("Без затрат ресурсов", Text("BuildingRequirements"));
            var hidden = new GameObject("Hidden");
            hidden.SetActive(false);
            Hud.instance.m_pieceHealthRoot.SetParent(hidden.transform, false);
            game.Frames(1);
            Assert.False(GameStart.Find("BuildPieceSwapCarousel").activeSelf);
            Assert.True(Hud.instance.m_hoverName.enabled);
        }

        [Fact]
        public void KeyHintShowsWithBuildHintsAndHammerWhilePieceSelectionIsClosed()
        {
            using var game = new GameStart();
            var hint = GameStart.Find("BuildPieceSwapHint");
            string[] Texts() => hint.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
            Assert.True(hint.activeInHierarchy);
            Assert.Equal(new[] { "upgrade", "Alt", "LMB" }, Texts());
            Localization.instance.SetLanguage("Russian");
            game.Frames(1);
            Assert.Equal(new[] { "улучшить", "Alt", "ЛКМ" }, Texts());
            Hud.instance.m_pieceSelectionWindow.SetActive(true);
            game.Frames(1);
            Assert.False(hint.activeSelf);
            Hud.instance.m_pieceSelectionWindow.SetActive(false);
            var hoe = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Hammer"));
            hoe.name = "Hoe";
            game.Player.GetInventory().AddItem(hoe, 1);
            game.Player.EquipItem(game.Player.GetInventory().GetAllItems().Last());
            game.Frames(1);
            Assert.True(KeyHints.instance.m_buildHints.activeSelf);
            Assert.False(hint.activeSelf);
        }
    }
}
