/*
 * Swaps a placed building piece for another prefab in place by rewriting its ZDO and spawning a
 * replacement, and keeps enough captured state to undo the change. StagedSwap snapshots the ZDO,
 * mutates it, creates the replacement through CreateChecked and hides the original. Its
 * ReplacementGuard receives Rollback and a callback that retires the original. Swaps whose
 * rollback throws are queued by ZDO id and retried by Recover, while Refresh and RestoreScale
 * bring other instances of a swapped ZDO onto the new prefab and stored scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BuildPieceSwap.Core;
using HarmonyLib;
using UnityEngine;

namespace BuildPieceSwap;

internal static class SwapEngine
{
    internal sealed class RecoveryPending : Exception
    {
        internal RecoveryPending(Exception cause) : base("Replacement rollback is pending; payment must remain reserved", cause) { }
    }

    /// <summary>
    /// Holds staged swaps whose rollback threw, keyed by ZDO id, until Recover manages to undo
    /// them.
    /// </summary>
    private static readonly Dictionary<ZDOID, StagedSwap> recovering = new Dictionary<ZDOID, StagedSwap>();
    private static readonly MethodInfo Create = AccessTools.Method(typeof(ZNetScene), "CreateObject");

    internal const string ScaleKey = "mironia.vbs.scale";
    internal sealed class StagedSwap : IDisposable
    {
        internal readonly ZDO data;
        private readonly ZNetView old;
        private readonly int originalPrefab;
        private readonly Vector3 originalPosition;
        private readonly byte[] originalData;
        private readonly long originalOwner;
        internal readonly ReplacementGuard guard;
        private GameObject replacement;

        /// <summary>
        /// Prefab, position, owner and serialized data are captured before any write, so Rollback
        /// can restore the prior state. The original must be registered in the scene and must have
        /// no parent.
        /// </summary>
        internal StagedSwap(ZDO data, Piece source, Piece target)
        {
            this.data = data;
            old = ZNetScene.instance.FindInstance(data);
            if (!old || old.transform.parent) throw new InvalidOperationException("Original instance is unavailable or parented");
            originalPrefab = data.GetPrefab(); originalPosition = data.GetPosition(); originalOwner = data.GetOwner();
            var package = new ZPackage(); Native.Call<object>(data, "Serialize", package); originalData = package.GetArray();
            guard = new ReplacementGuard(Rollback,
                () => Retire(old.gameObject),
                e => Plugin.Log.LogError("Committed replacement; original cleanup needs attention: " + e));
            try
            {
                // The original scale is stored, health is reset to the target's full health and
                // the prefab hash is replaced. The alignment offset passes through TransformPoint,
                // so it is read as local to the original.
                data.Set(ScaleKey, old.transform.localScale);
                data.Set(ZDOVars.s_health, target.GetComponent<WearNTear>().m_health);
                data.SetPrefab(Native.PrefabName(target.gameObject).GetStableHashCode());
                var alignment = Catalog.Alignment(Catalog.Pieces[originalPrefab], target);
                data.SetPosition(old.transform.TransformPoint(alignment));
                replacement = CreateChecked(data, old);
                // The original is only hidden, which lets Rollback reactivate it.
                old.gameObject.SetActive(false);
                Physics.SyncTransforms();
            }
            catch (Exception failure)
            {
                // If undoing the partial swap also throws, the swap is queued for Recover and
                // RecoveryPending carries both exceptions. Otherwise the original failure is
                // rethrown.
                try { guard.Dispose(); } catch (Exception compensation) { recovering[data.m_uid] = this; throw new RecoveryPending(new AggregateException(failure, compensation)); }
                throw;
            }
        }
        internal void Complete() => guard.Commit();
        /// <summary>
        /// Restores data before touching instances. Extra ZDO data is released, then the snapshot,
        /// owner and position are restored and the revision is bumped. Only after that is the
        /// replacement retired and the original re-registered and reactivated.
        /// </summary>
        private void Rollback()
        {
            Native.CallStatic(typeof(ZDO).Assembly.GetType("ZDOExtraData"), "Release", data, data.m_uid);
            Native.Call<object>(data, "Deserialize", new ZPackage(originalData));
            data.SetOwner(originalOwner); data.SetPosition(originalPosition); Native.Call<object>(data, "IncreaseDataRevision");
            if (replacement) Retire(replacement);
            ZNetScene.instance.AddInstance(data, old); old.gameObject.SetActive(true); Physics.SyncTransforms();
        }
        public void Dispose()
        {
            try { guard.Dispose(); }
            catch (Exception e) { recovering[data.m_uid] = this; throw new RecoveryPending(e); }
        }
    }

    internal static bool IsRecovering(ZDOID id) => recovering.ContainsKey(id);
    internal static void ResetRecoveries() => recovering.Clear();

    internal static void Recover()
    {
        // Iterates over a copy so entries can be removed mid-loop. A failing retry is swallowed
        // and stays queued for the next call.
        foreach (var pair in recovering.ToArray())
        {
            try
            {
                pair.Value.guard.Dispose();
                var zdo = pair.Value.data;
                zdo.Set(Network.ResultKey, (int)OperationPhase.Rejected); zdo.Set(Network.PhaseKey, (int)OperationPhase.Rejected); ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                recovering.Remove(pair.Key);
            }
            catch { }
        }
    }

    /// <summary>
    /// Clears the view's ZDO reference first because the same ZDO stays bound to the instance that
    /// remains. Deactivation takes effect at once, while Destroy completes later in the frame.
    /// </summary>
    private static void Retire(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view) Native.Set(view, "m_zdo", null);
        go.SetActive(false);
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Requires the spawned object to be bound to this ZDO and to carry Piece and WearNTear, then
    /// copies rotation and scale from the original. On failure it retires whatever was spawned,
    /// re-registers the original and rethrows. The finally block clears ZNetView's static init-ZDO
    /// fields in every case.
    /// </summary>
    private static GameObject CreateChecked(ZDO data, ZNetView old)
    {
        GameObject created = null;
        try
        {
            created = (GameObject)Create.Invoke(ZNetScene.instance, new object[] { data });
            if (!created) throw new InvalidOperationException("Native creation returned no object");
            var view = created.GetComponent<ZNetView>();
            if (!view || view.GetZDO() != data || !created.GetComponent<Piece>() || !created.GetComponent<WearNTear>())
                throw new InvalidOperationException("Incomplete native replacement");
            created.transform.SetPositionAndRotation(data.GetPosition(), old.transform.rotation);
            created.transform.localScale = old.transform.localScale;
            Physics.SyncTransforms();
            return created;
        }
        catch
        {
            if (created) Retire(created);
            else
            {
                var displaced = ZNetScene.instance.FindInstance(data);
                if (displaced && displaced != old) Retire(displaced.gameObject);
            }
            ZNetScene.instance.AddInstance(data, old);
            throw;
        }
        finally
        {
            AccessTools.Field(typeof(ZNetView), "m_useInitZDO").SetValue(null, false);
            AccessTools.Field(typeof(ZNetView), "m_initZDO").SetValue(null, null);
        }
    }

    /// <summary>
    /// Returns true when there is no instance, or the instance already matches the ZDO's prefab, or
    /// the swap succeeded. It returns false for a parented instance or a failed creation, so the
    /// caller can retry.
    /// </summary>
    internal static bool Refresh(ZDO data)
    {
        var old = ZNetScene.instance.FindInstance(data);
        if (!old || Native.PrefabName(old.gameObject).GetStableHashCode() == data.GetPrefab()) return true;
        if (old.transform.parent) return false;
        try { CreateChecked(data, old); Retire(old.gameObject); return true; }
        catch (Exception e) { Plugin.Log.LogError("Client retained original instance and will retry: " + e); return false; }
    }

    /// <summary>
    /// __0 is the ZDO and __result the created object. Only ZDOs carrying a transaction id get the
    /// stored scale, and those in a phase other than None are also watched.
    /// </summary>
    internal static void RestoreScale(ZDO __0, GameObject __result)
    {
        if (__result && __0.GetString(Network.TxKey, "").Length != 0)
        {
            __result.transform.localScale = __0.GetVec3(ScaleKey, __result.transform.localScale);
            if (__0.GetInt(Network.PhaseKey, 0) != (int)OperationPhase.None) Network.Watch(__0.m_uid);
        }
    }
}
