/*
 * Handles the hammer's swap gesture for the local player: while Alt is held in place mode,
 * Placement hides the placement ghost and marker, lists the replacement pieces the player knows
 * for the hovered piece, moves the selection with the scroll wheel and sends a request on left
 * click. Carousel reads its properties to draw the strip. CameraInput reroutes calls to
 * ZInput.GetMouseScrollWheel through CameraScroll, which returns zero during the gesture so the
 * wheel changes the selection instead of the camera.
 */
using BuildPieceSwap.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BuildPieceSwap {
    internal static class UpgradeController {
        internal static readonly SelectionState Selection = new SelectionState();
        internal static Piece Hover { get; private set; }
        internal static IReadOnlyList<int> Options { get; private set; } = Array.Empty<int>();
        internal static int Selected { get; private set; }
        internal static bool Visible { get; private set; }
        internal static string Status = "";
        internal static bool Gesture => Player.m_localPlayer && HasHammer(Player.m_localPlayer) && Player.m_localPlayer.InPlaceMode() &&
            (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
        private static GameObject hiddenGhost;
        private static ZDOID lastSource;

        internal static float CameraScroll() => Gesture ? 0 : ZInput.GetMouseScrollWheel();
        /// <summary>
        /// Replaces the operand of each call to the native scroll method; all other instructions
        /// pass through unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> CameraInput(IEnumerable<CodeInstruction> instructions) {
            var native = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
            var replacement = AccessTools.Method(typeof(UpgradeController), nameof(CameraScroll));
            foreach (var instruction in instructions) {
                if (instruction.Calls(native)) instruction.operand = replacement;
                yield return instruction;
            }
        }
        internal static bool HasHammer(Player player) {
            var right = Native.Call<ItemDrop.ItemData>(player, "GetRightItem");
            return right?.m_dropPrefab && Native.PrefabName(right.m_dropPrefab) == "Hammer";
        }
        /// <summary>
        /// Returns true for other players, without a hammer in place mode, without input, and
        /// without Alt; it returns false only after handling the gesture.
        /// </summary>
        internal static bool Placement(Player player, bool takeInput) {
            if (player != Player.m_localPlayer) return true;
            Visible = false;
            if (!HasHammer(player) || !player.InPlaceMode()) { Selection.LeaveHammer(); RestoreGhost(); return true; }
            if (!takeInput || player.IsDead() || player.IsTeleporting()) { Selection.EndPreview(); RestoreGhost(); return true; }
            bool gesture = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Only the sign is kept, so the selection moves at most one step per call regardless
            // of wheel speed.
            int scroll = Math.Sign(Input.mouseScrollDelta.y);
            if (!gesture) { Selection.EndPreview(); RestoreGhost(); return true; }
            // Set to negative infinity so any earlier place press reads as infinitely long ago.
            Native.Set(player, "m_placePressedTime", float.NegativeInfinity);
            hiddenGhost = Native.Get<GameObject>(player, "m_placementGhost");
            if (hiddenGhost) hiddenGhost.SetActive(false);
            var marker = Native.Get<GameObject>(player, "m_placementMarkerInstance");
            if (marker) marker.SetActive(false);
            Native.Call<object>(player, "UpdateWearNTearHover");
            Hover = player.GetHoveringPiece();
            var view = Hover ? Hover.GetComponent<ZNetView>() : null;
            int source = view && view.IsValid() ? view.GetZDO().GetPrefab() : 0;
            // Source is 0 when the hovered piece has no valid network view; the no-cost cheat
            // bypasses the known-recipe filter.
            Options = Catalog.Options(source).Where(id => player.NoCostCheat() || player.HaveRequirements(Catalog.Pieces[id], Player.RequirementMode.IsKnown)).ToArray();
            // Hovering another piece clears the status, except while a request is pending. The
            // piece's own id is compared, so the outcome stays when the swap changes its prefab.
            var hovered = view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
            if (hovered != lastSource && !Network.Busy) Status = "";
            lastSource = hovered;
            Selected = Selection.Selected(source, Options);
            // Scrolling is ignored while a request is pending, and the wheel direction is inverted
            // before it reaches the selection.
            if (scroll != 0 && !Network.Busy) { Selected = Selection.Scroll(source, Options, -scroll); Status = ""; }
            Visible = Hover && Options.Count > 0;
            if (Input.GetMouseButtonDown(0) && Hover && Selected != 0) {
                var target = Selection.Confirm(source, Options);
                Network.Request(Hover, target);
            }
            return false;
        }
        private static void RestoreGhost() { if (hiddenGhost) hiddenGhost.SetActive(true); hiddenGhost = null; }
        /// <summary>
        /// An empty lastSource makes the next hovered piece count as new.
        /// </summary>
        internal static void Reset() { Selection.LeaveHammer(); RestoreGhost(); Visible = false; lastSource = ZDOID.None; }
    }
}
