// Stand-in for the Unity engine (UnityEngine.dll): UnityEngine.Sprites.DataUtility (a sprite's UVs).
// Plain working replacement for running the mod outside the game.
namespace UnityEngine.Sprites;

public static class DataUtility
{
    // The sprite's rect within its texture, as UVs: (xMin, yMin, xMax, yMax) over the texture size.
    public static Vector4 GetOuterUV(Sprite sprite)
    {
        var rect = sprite.rect;
        float width = sprite.texture.width, height = sprite.texture.height;
        return new Vector4(rect.xMin / width, rect.yMin / height, rect.xMax / width, rect.yMax / height);
    }
}
