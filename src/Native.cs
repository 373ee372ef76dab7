/*
 * Reflection helpers built on Harmony's AccessTools, used to reach non-public game fields and
 * methods by name. Method overloads are picked from the runtime types of the arguments, so every
 * argument must be non-null.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BuildPieceSwap;

internal static class Native
{
    internal static T Get<T>(object obj, string name) => (T)AccessTools.Field(obj.GetType(), name).GetValue(obj);
    internal static void Set(object obj, string name, object value) => AccessTools.Field(obj.GetType(), name).SetValue(obj, value);
    internal static T Static<T>(Type type, string name) => (T)AccessTools.Field(type, name).GetValue(null);
    internal static void CallStatic(Type type, string method, params object[] args) =>
        AccessTools.Method(type, method, Array.ConvertAll(args, a => a.GetType())).Invoke(null, args);
    internal static T Call<T>(object obj, string name, params object[] args)
    {
        // Unwraps TargetInvocationException so callers see the invoked method's own exception,
        // such as its message text.
        try { return (T)AccessTools.Method(obj.GetType(), name, Array.ConvertAll(args, a => a.GetType())).Invoke(obj, args); }
        catch (TargetInvocationException error) { throw error.InnerException ?? error; }
    }
    /// <summary>
    /// Strips the "(Clone)" suffix Unity adds to instantiated object names.
    /// </summary>
    internal static string PrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();
}
