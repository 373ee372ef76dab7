/*
 * Draws a three-slot icon strip with name, resource and status labels beside the building hover
 * readout while Alt is held and the swap view is visible. Carousel builds its panel lazily from
 * the inventory grid's slot prefab and the HUD hover text, reusing their sizes, sprites and
 * colours. Each Render call places the panel next to the piece health bar and fills the slots from
 * UpgradeController's options, mapping slots to option indices through
 * CarouselRules.FollowingIndex from the selected option's position. It relabels only when the
 * target, language, status or resource counts change. CarouselIcon is the graphic used for both
 * slot backgrounds and icons, fading alpha across the quad by slot side, while Hide undoes the
 * hover-text suppression and Destroy drops the panel so the next Render rebuilds it.
 */
using BuildPieceSwap.Core;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BuildPieceSwap {
    /// <summary>
    /// UI graphic that draws its sprite as two side-by-side quads sharing a vertical seam, so alpha
    /// can change at three columns instead of only at the corners; Side picks where the seam sits
    /// and which opacities CarouselRules applies.
    /// </summary>
    public sealed class CarouselIcon : MaskableGraphic {
        public Sprite Sprite;
        public int Side;
        /// <summary>
        /// These opacities are passed unchanged to CarouselRules.Opacity; FadeHalf also sets the
        /// seam position as a fraction of the width.
        /// </summary>
        public float SideOpacity, NextEndOpacity, LastOpacity, FadeHalf;
        /// <summary>
        /// Without a sprite the default white texture is sampled, so the graphic shows as a flat
        /// tint.
        /// </summary>
        public override Texture mainTexture => Sprite ? Sprite.texture : Texture2D.whiteTexture;

        protected override void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            var r = rectTransform.rect;
            // Outer UVs keep an atlas-packed sprite mapped to its own region; the full 0 to 1
            // range is used when there is no sprite.
            var uv = Sprite ? UnityEngine.Sprites.DataUtility.GetOuterUV(Sprite) : new Vector4(0, 0, 1, 1);
            // Seam column as a fraction of the width: FadeHalf for negative and zero sides, 1 -
            // FadeHalf for positive ones; with FadeHalf 0.25, side 1 puts the seam at 0.75 and
            // side 0 at 0.25.
            float edge = Side < 0 ? FadeHalf : 1 - FadeHalf;
            if (Side == 0) edge = FadeHalf;
            float[] stops = { 0f, edge, 1f };
            // Each stop adds a bottom and a top vertex, giving indices 0-1 at the left edge, 2-3
            // at the seam and 4-5 at the right edge, with U interpolated at the same fraction as
            // X.
            foreach (var stop in stops) {
                float opacity = CarouselRules.Opacity(Side, stop, SideOpacity, NextEndOpacity, LastOpacity);
                Color tint = color;
                // Opacity multiplies the graphic's own alpha, so the tint passed to Display still
                // controls overall transparency.
                tint.a *= opacity;
                vh.AddVert(new Vector3(Mathf.Lerp(r.xMin, r.xMax, stop), r.yMin), tint, new Vector2(Mathf.Lerp(uv.x, uv.z, stop), uv.y));
                vh.AddVert(new Vector3(Mathf.Lerp(r.xMin, r.xMax, stop), r.yMax), tint, new Vector2(Mathf.Lerp(uv.x, uv.z, stop), uv.w));
            }
            // The first triangle pair covers the left edge to the seam and the second pair the
            // seam to the right edge; these indices depend on the vertex order above.
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 1, 3);
            vh.AddTriangle(2, 3, 4);
            vh.AddTriangle(4, 3, 5);
        }
        /// <summary>
        /// Marks the graphic dirty only when sprite, side or tint actually change, so calling it on
        /// every Render doesn't rebuild the mesh each time.
        /// </summary>
        internal void Display(Sprite sprite, int side, Color tint) { if (Sprite == sprite && Side == side && color == tint) return; Sprite = sprite; Side = side; color = tint; SetAllDirty(); }
    }

    /// <summary>
    /// All state is static and shared by every call; root doubles as the built flag checked by
    /// Build, Hide and Destroy.
    /// </summary>
    internal static class Carousel {
        private static GameObject root;
        static readonly CarouselIcon[] icons = new CarouselIcon[3];
        static readonly CarouselIcon[] backgrounds = new CarouselIcon[3];
        private static RectTransform panel;
        private static TMP_Text name, detail, status;
        private static OverlayTokens theme;
        private static Sprite backgroundSprite;
        private static Color iconColor, backgroundColor, borderColor;
        private static float cell;
        /// <summary>
        /// labelledTarget, labelledLanguage and labelledStatus remember what the labels currently
        /// show so Render can skip rebuilding text and layout; 0 and null force the next selection
        /// to relabel.
        /// </summary>
        private static int labelledTarget;
        private static string labelledLanguage, labelledStatus;
        private static TMP_Text hoverSource;
        private static RectTransform healthRoot;
        /// <summary>
        /// hidHover is true only while this class has disabled the hover text, so Hide re-enables
        /// it only then; labelledFree is the free-cost flag the resource line was built with.
        /// </summary>
        private static bool hidHover, labelledFree;
        /// <summary>
        /// Unscaled time after which the resource counters are rebuilt; 0 forces a rebuild on the
        /// next Render.
        /// </summary>
        private static float nextCount;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so positioning allocates no new array per call.
        /// </summary>
        static readonly Vector3[] healthCorners = new Vector3[4];

        /// <summary>
        /// Creates a centre-pivot child anchored at a single point, so sizeDelta is its absolute
        /// size and position is an offset from that anchor.
        /// </summary>
        private static RectTransform Rect(string label, Transform parent, Vector2 anchor, Vector2 size, Vector2 position) {
            var go = new GameObject(label, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return rt;
        }
        /// <summary>
        /// Clones source so the label inherits its font, size and material, then re-anchors it at
        /// the panel's top-left with wrapping on; it reads the panel field, so it works only after
        /// panel is assigned.
        /// </summary>
        private static TMP_Text Label(string label, TMP_Text source, Vector2 size, Vector2 position) {
            var go = UnityEngine.Object.Instantiate(source.gameObject, panel, false);
            go.name = label;
            var text = go.GetComponent<TMP_Text>();
            text.enabled = true;
            text.text = "";
            var r = text.rectTransform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.sizeDelta = size;
            r.anchoredPosition = position;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }
        /// <summary>
        /// Returns true once the panel exists; every false result leaves root null, so the next
        /// Render tries again, for example while the HUD or inventory isn't loaded yet.
        /// </summary>
        private static bool Build() {
            if (root) return true;
            var hud = Hud.instance;
            if (!hud || !InventoryGui.instance) return false;
            var grid = Native.Get<InventoryGrid>(InventoryGui.instance, "m_playerGrid");
            var template = grid ? Native.Get<GameObject>(grid, "m_elementPrefab") : null;
            var slot = template ? template.GetComponent<RectTransform>() : null;
            var hover = Native.Get<TextMeshProUGUI>(hud, "m_hoverName");
            healthRoot = Native.Get<RectTransform>(hud, "m_pieceHealthRoot");
            if (!slot || !hover || !hover.canvas || !healthRoot) return false;
            theme = OverlayTokens.Load();
            hoverSource = hover;
            // Cell size comes from the slot prefab's width, falling back to the grid's element
            // spacing when the prefab reports zero width; a non-positive result stops the build.
            cell = slot.rect.width > 0 ? slot.rect.width : Native.Get<float>(grid, "m_elementSpace");
            if (cell <= 0) return false;
            var images = template.GetComponentsInChildren<Image>(true);
            // Prefers an image whose name contains "bkg" for the slot background, otherwise the
            // first image with any sprite; each colour falls back to the hover text colour when no
            // image matches.
            var background = images.FirstOrDefault(i => i.sprite && i.name.ToLowerInvariant().Contains("bkg")) ?? images.FirstOrDefault(i => i.sprite);
            var selected = images.FirstOrDefault(i => i.name.ToLowerInvariant().Contains("selected"));
            backgroundSprite = background ? background.sprite : null;
            backgroundColor = background ? background.color : hover.color;
            // Only the background keeps a themed opacity; border and icon colours are forced
            // opaque below.
            backgroundColor.a = theme.backgroundOpacity;
            borderColor = selected ? selected.color : hover.color;
            borderColor.a = 1f;
            var icon = images.FirstOrDefault(i => i.name.Equals("icon", StringComparison.OrdinalIgnoreCase));
            iconColor = icon ? icon.color : hover.color;
            iconColor.a = 1f;
            // The panel sits under the hover text's parent with the same anchor, the hover text's
            // width and zero height; the top-left pivot makes later positions refer to its
            // top-left corner.
            panel = Rect("BuildPieceSwapCarousel", hover.transform.parent, hover.rectTransform.anchorMin, new Vector2(hover.rectTransform.rect.width, 0), Vector2.zero);
            panel.pivot = new Vector2(0, 1);
            root = panel.gameObject;
            // Clearing the label cache ensures the freshly built labels get text on the first
            // Render.
            labelledTarget = 0;
            labelledStatus = null;
            labelledLanguage = null;
            // Each slot is a background graphic with a full-size icon child, so deactivating the
            // background object in Render hides both; centring at -cell/2 puts each slot's top
            // edge on the panel's top.
            for (int i = 0; i < 3; i++) {
                var box = Rect("Slot" + i, panel, new Vector2(0, 1), new Vector2(cell, cell),
                    new Vector2(HoverLayout.IconCenterX(i, cell, theme.cellGapUnits), -cell / 2));
                backgrounds[i] = box.gameObject.AddComponent<CarouselIcon>();
                backgrounds[i].raycastTarget = false;
                var prefab = Rect("PrefabIcon", box, new Vector2(.5f, .5f), new Vector2(cell, cell), Vector2.zero);
                icons[i] = prefab.gameObject.AddComponent<CarouselIcon>();
                icons[i].raycastTarget = false;
                foreach (var item in new[] { icons[i], backgrounds[i] }) {
                    item.SideOpacity = theme.sideOpacity;
                    item.NextEndOpacity = theme.nextEndOpacity;
                    item.LastOpacity = theme.lastOpacity;
                    item.FadeHalf = theme.fadeHalf;
                }
                // Only the first slot gets the selection border.
                if (i == 0) Border(box);
            }
            // Labels take the panel width and start at position zero; Render sets their heights
            // and vertical positions.
            float width = panel.rect.width;
            name = Label("SelectedPrefab", hover, new Vector2(width, cell * theme.nameHeightCells), Vector2.zero);
            detail = Label("BuildingRequirements", hover, new Vector2(width, cell * theme.detailHeightCells), Vector2.zero);
            status = Label("OperationStatus", hover, new Vector2(width, cell * theme.detailHeightCells), Vector2.zero);
            return true;
        }
        /// <summary>
        /// Adds four opaque bars inside the slot: horizontal ones a full cell wide at top and
        /// bottom, vertical ones a full cell tall at left and right. Each is offset by (cell -
        /// width) / 2, so with cell 64 and thickness 3.2 its centre is 30.4 from the slot centre
        /// and its outer edge lies on the slot edge.
        /// </summary>
        private static void Border(RectTransform parent) {
            float width = cell * theme.borderWidth;
            foreach (var horizontal in new[] { true, false })
                foreach (int side in new[] { -1, 1 }) {
                    var size = horizontal ? new Vector2(cell, width) : new Vector2(width, cell);
                    var position = horizontal ? new Vector2(0, side * (cell - width) / 2) : new Vector2(side * (cell - width) / 2, 0);
                    var line = Rect("SelectionBorder", parent, new Vector2(.5f, .5f), size, position);
                    var image = line.gameObject.AddComponent<Image>();
                    image.color = borderColor;
                    image.raycastTarget = false;
                }
        }
        internal static void Render() {
            var player = Player.m_localPlayer;
            // Any failed condition calls Hide: no local player, no visible swap view, no Alt key,
            // or the player not taking input.
            if (!player || !UpgradeController.Visible || (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) || !Native.Call<bool>(player, "TakeInput")) { Hide(); return; }
            if (!Build()) return;
            // The panel is placed relative to the piece health bar, so it stays hidden while that
            // bar is inactive.
            if (!healthRoot || !healthRoot.gameObject.activeInHierarchy) { Hide(); return; }
            root.SetActive(true);
            healthRoot.GetWorldCorners(healthCorners);
            // The health bar's corners are converted into the panel parent's space to find its
            // right edge and vertical span; z is taken from the last corner.
            float right = float.NegativeInfinity, low = float.PositiveInfinity, top = float.NegativeInfinity, z = 0;
            foreach (var corner in healthCorners) {
                var local = panel.parent.InverseTransformPoint(corner);
                right = Mathf.Max(right, local.x);
                low = Mathf.Min(low, local.y);
                top = Mathf.Max(top, local.y);
                z = local.z;
            }
            var anchor = HoverLayout.Anchor(right, low, top, cell, theme.healthGapUnits);
            panel.localPosition = new Vector3(anchor.X, anchor.Top, z);
            // The game's hover name is hidden while the carousel shows its own name label, and
            // hidHover records that this class did it.
            if (hoverSource.enabled) { hoverSource.enabled = false; hidHover = true; }
            var options = UpgradeController.Options;
            int selected = UpgradeController.Selected, current = 0;
            while (current < options.Count && options[current] != selected) current++;
            for (int i = 0; i < 3; i++) {
                // A negative index leaves the slot empty. The slot number doubles as the fade
                // side, so slot 0 uses side 0.
                int index = CarouselRules.FollowingIndex(current, i, options.Count);
                bool filled = index >= 0;
                backgrounds[i].gameObject.SetActive(filled);
                if (!filled) continue;
                icons[i].Display(Catalog.Pieces[options[index]].m_icon, i, iconColor);
                backgrounds[i].Display(backgroundSprite, i, backgroundColor);
            }
            // Selected 0 means no replacement; the hovered piece name and the "empty" message are
            // shown, and the cleared target makes a later selection relabel.
            if (selected == 0) {
                name.text = UpgradeController.Hover ? Texts.Name(UpgradeController.Hover) : "";
                labelledTarget = 0;
                detail.text = Texts.Get("empty");
            } else {
                string language = Localization.instance.GetSelectedLanguage();
                // metrics records whether any label may have changed, in which case the stack is
                // laid out again at the end.
                bool metrics = labelledTarget != selected || labelledLanguage != language || labelledStatus != UpgradeController.Status;
                bool free = InventoryEscrow.FreeCost(player, Catalog.Pieces[selected]);
                // The name changes only with the target or language; resetting nextCount makes the
                // resource line rebuild in this same call.
                if (labelledTarget != selected || labelledLanguage != language) {
                    var piece = Catalog.Pieces[selected];
                    name.text = Texts.Name(piece);
                    labelledTarget = selected;
                    labelledLanguage = language;
                    nextCount = 0;
                }
                // Resource counts are polled every resourceRefreshSeconds, or immediately when the
                // free-cost state flips.
                if (Time.unscaledTime >= nextCount || labelledFree != free) {
                    nextCount = Time.unscaledTime + theme.resourceRefreshSeconds;
                    labelledFree = free;
                    var piece = Catalog.Pieces[selected];
                    // Free cost shows one message; otherwise there is one line per resource with a
                    // positive amount at quality 1, as localized name, the count from
                    // ContainerResources.Available, and the needed amount, for example "12 / 4".
                    var counters = free ? Texts.Get("free_build") : string.Join("\n", piece.m_resources.Where(r => r.GetAmount(1) > 0).Select(r =>
                        Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name) + ": " +
                        ContainerResources.Available(player, r.m_resItem.m_itemData.m_shared.m_name) + " / " + r.GetAmount(1)));
                    // Layout is redone only when the counter text actually differs.
                    if (detail.text != counters) { detail.text = counters; metrics = true; }
                }
                if (labelledStatus != UpgradeController.Status) {
                    status.text = UpgradeController.Status;
                    labelledStatus = UpgradeController.Status;
                }
                // Nothing changed since the last layout, so heights and positions are left as they
                // are.
                if (!metrics) return;
                float y = HoverLayout.TextTop(cell, theme.textGapUnits);
                foreach (var item in new[] { name, detail, status }) {
                    // Each label is measured at the panel width with unbounded height, and empty
                    // text gets zero height; from a top of T, heights 20 and 0 with gap 4 place
                    // the three labels at T, T-24 and T-28.
                    float height = string.IsNullOrEmpty(item.text) ? 0 : item.GetPreferredValues(item.text, panel.rect.width, float.PositiveInfinity).y;
                    item.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                    item.rectTransform.anchoredPosition = new Vector2(0, y);
                    y -= height + theme.textGapUnits;
                }
            }
        }
        /// <summary>
        /// Re-enables the hover text only if this class disabled it; the panel itself is kept for
        /// reuse.
        /// </summary>
        internal static void Hide() { if (root) root.SetActive(false); if (hidHover && hoverSource) hoverSource.enabled = true; hidHover = false; }
        /// <summary>
        /// Removes the panel so the next Render builds a new one, and clears the label cache so
        /// that build's labels get filled.
        /// </summary>
        internal static void Destroy() { Hide(); if (root) UnityEngine.Object.Destroy(root); root = null; labelledTarget = 0; labelledStatus = null; labelledLanguage = null; }
    }
}
