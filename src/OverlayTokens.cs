/*
 * Reads a JSON resource embedded in this assembly into one object of float settings for opacity,
 * fade, border, spacing and refresh timing.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BuildPieceSwap;

[Serializable]
internal sealed class OverlayTokens
{
    public float backgroundOpacity, sideOpacity, nextEndOpacity, lastOpacity;
    public float fadeHalf, borderWidth;
    public float nameHeightCells, detailHeightCells, healthGapUnits, cellGapUnits, textGapUnits;
    public float resourceRefreshSeconds;

    internal static OverlayTokens Load()
    {
        // JsonUtility matches JSON keys to these public field names, and any field absent from the
        // JSON keeps its default of zero.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BuildPieceSwap.tokens.overlay.json"))
        using (var reader = new StreamReader(stream))
            return JsonUtility.FromJson<OverlayTokens>(reader.ReadToEnd());
    }
}
