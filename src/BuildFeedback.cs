/*
 * Plays the target piece's placement effect at the position and rotation stored in data, and logs
 * a warning instead of throwing if that fails.
 */
using System;

namespace BuildPieceSwap
{
    internal static class BuildFeedback
    {
        internal static void Play(Piece target, ZDO data)
        {
            try
            {
                target.m_placeEffect.Create(data.GetPosition(), data.GetRotation(), null, 1f, -1, default(ZDOID));
            }
            catch (Exception error)
            { Plugin.Log.LogWarning("Native placement feedback failed: " + error.Message); }
        }
    }
}
