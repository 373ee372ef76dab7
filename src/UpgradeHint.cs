/*
 * Shows an upgrade key hint as an extra row in the game's build hints, cloned from its "Copy" row.
 * The row appears only while build hints are visible, the player has a hammer and piece selection
 * is closed. The clone is created once, kept in static fields and reused. Its texts are set again
 * on every Render, and Destroy removes it so the next Render rebuilds it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BuildPieceSwap
{
    internal static class UpgradeHint
    {
        static GameObject row;
        static TMP_Text label, alt, primary;

        internal static void Render()
        {
            KeyHints hints = KeyHints.instance;
            Player player = Player.m_localPlayer;
            if (!hints || !player) { if (row) row.SetActive(false); return; }
            GameObject original = Native.Get<GameObject>(hints, "m_buildHints");

            bool show = original && original.activeInHierarchy
                && UpgradeController.HasHammer(player) && !Hud.IsPieceSelectionVisible();
            if (!show) { if (row) row.SetActive(false); return; }

            // If the Copy template is missing, nothing is shown and creation is tried again on the
            // next call.
            if (!row)
            {
                Transform keyboard = original.transform.Find("Keyboard");
                Transform copy = keyboard ? keyboard.Find("Copy") : null;
                if (!copy) return;
                row = UnityEngine.Object.Instantiate(copy.gameObject, keyboard, false);
                row.name = "BuildPieceSwapHint";
                label = row.transform.Find("Text")?.GetComponent<TMP_Text>();
                alt = row.transform.Find("key_bkg/Key")?.GetComponent<TMP_Text>();
                primary = row.transform.Find("key_bkg (1)/Key")?.GetComponent<TMP_Text>();
                // A missing text component discards the clone, so a later call starts over.
                if (!label || !alt || !primary) { Destroy(); return; }
                // Stops the cloned graphics from catching pointer clicks.
                foreach (Graphic graphic in row.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                row.transform.SetAsLastSibling();
            }

            row.SetActive(true);
            label.text = Texts.Get("hint_upgrade");
            alt.text = ZInput.KeyCodeToDisplayName(KeyCode.LeftAlt);
            // The Mouse0 path is mapped and looked up in ZInput's localization table. With no
            // entry, the hint_primary text is used instead, and the result is localized in either
            // case.
            string path = Native.Call<string>(ZInput.instance, "KeyCodeToPath",
                new object[] { KeyCode.Mouse0, false });
            string mapped = Native.Call<string>(ZInput.instance, "MapKeyFromPath", new object[] { path });
            var keyNames = Native.Static<Dictionary<string, string>>(typeof(ZInput), "s_keyLocalizationMap");
            primary.text = Localization.instance.Localize(
                keyNames.TryGetValue(mapped, out string key) ? key : Texts.Get("hint_primary"));
        }

        internal static void Destroy()
        {
            if (row) UnityEngine.Object.Destroy(row);
            row = null;
        }
    }
}
