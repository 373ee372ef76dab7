// Stand-in for the Unity engine's text package (TMPro): TMP_Text and TextMeshProUGUI with the text
// settings and a plain measurement of preferred size. Plain working replacement for running the mod
// outside the game.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions { TopLeft }

public enum TextWrappingModes { Normal }

public enum TextOverflowModes { Overflow }

public abstract class TMP_Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public float fontSize { get; set; } = 18f;
    public TextAlignmentOptions alignment { get; set; }
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    public TextOverflowModes overflowMode { get; set; }

    // Plain measure: each character is half the font size wide and a line is 1.2 font sizes high.
    // With Normal wrapping, lines wider than width wrap onto more lines and the width is capped.
    public Vector2 GetPreferredValues(string text, float width, float height)
    {
        if (string.IsNullOrEmpty(text)) return Vector2.zero;
        float charWidth = fontSize * 0.5f;
        bool wrap = textWrappingMode == TextWrappingModes.Normal && width > 0f && !float.IsInfinity(width);
        int lineCount = 0;
        float widest = 0f;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            float lineWidth = line.Length * charWidth;
            if (wrap && lineWidth > width)
            {
                int perLine = Math.Max(1, (int)(width / charWidth));
                lineCount += (line.Length + perLine - 1) / perLine;
                lineWidth = width;
            }
            else lineCount++;
            widest = Math.Max(widest, lineWidth);
        }
        return new Vector2(widest, lineCount * fontSize * 1.2f);
    }
}

public class TextMeshProUGUI : TMP_Text
{
}
