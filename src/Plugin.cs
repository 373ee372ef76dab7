/*
 * Entry point that wires the swap feature into the game through Harmony patches. Awake installs
 * nothing unless the game reports the one version checked, and if any patch target is missing it
 * removes the patches already applied and leaves compatible false. Once compatible, Update drives
 * Network.Tick and LateUpdate draws the carousel and upgrade hint, each wrapped so an exception is
 * logged instead of escaping. OnDestroy resets the controller, destroys both overlays and
 * unpatches.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace BuildPieceSwap
{
    [BepInPlugin(Guid, "BuildPieceSwap", PluginVersion)]
    [BepInDependency("local.craftfromcontainers", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "mironia.valheim.vanillabuildswap";
        public const string PluginVersion = "0.2.1";
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony harmony;
        /// <summary>
        /// Set only after every patch is in place; Update and LateUpdate do nothing while it is
        /// false.
        /// </summary>
        private bool compatible;

        private void Awake()
        {
            Log = Logger;
            if (global::Version.GetVersionString(false) != "1.0.21")
            {
                Log.LogError("Only the audited Valheim 1.0.21 is supported; no patches installed.");
                return;
            }
            try
            {
                // Only parses the presets here; the catalogue itself is built later from
                // registered pieces.
                Catalog.Initialize();
                harmony = new Harmony(Guid);
                harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacement"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(PlacementPrefix)));
                harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera"),
                    transpiler: new HarmonyMethod(typeof(UpgradeController), nameof(UpgradeController.CameraInput)));
                harmony.Patch(AccessTools.Method(typeof(ZNetScene), "CreateObject"),
                    postfix: new HarmonyMethod(typeof(SwapEngine), nameof(SwapEngine.RestoreScale)));
                // Passed positionally, ThreadStarted becomes a prefix and ThreadFinished a postfix
                // of the save thread.
                harmony.Patch(AccessTools.Method(typeof(ZNet), "SaveWorldThread"), new HarmonyMethod(typeof(WorldCommit), nameof(WorldCommit.ThreadStarted)), new HarmonyMethod(typeof(WorldCommit), nameof(WorldCommit.ThreadFinished)));
                harmony.Patch(AccessTools.Method(typeof(ZDOMan), "PrepareSave"), postfix: new HarmonyMethod(typeof(WorldCommit), nameof(WorldCommit.SnapshotStarted)));
                harmony.Patch(AccessTools.Method(typeof(SaveSystem), "EndSave"), postfix: new HarmonyMethod(typeof(WorldCommit), nameof(WorldCommit.SaveEnded)));
                string[] damageMethods = { "Damage", "RPC_Damage", "Remove", "RPC_Remove", "ApplyDamage",
                    "UpdateWear", "CanBeRemoved" };
                // A missing method throws, so the catch below rolls back the whole patch set
                // rather than leaving damage partly guarded.
                foreach (string name in damageMethods)
                {
                    MethodInfo method = AccessTools.Method(typeof(WearNTear), name);
                    if (method == null) throw new MissingMethodException("WearNTear." + name);
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(UnlockedPrefix)));
                }
                compatible = true;
                Log.LogInfo("BuildPieceSwap " + PluginVersion + " initialized; structural catalogue will be built from registered pieces.");
            }
            catch (Exception error)
            {
                compatible = false;
                harmony?.UnpatchSelf();
                Log.LogError("Initialization failed; upgrade patches removed: " + error);
            }
        }
        private static bool PlacementPrefix(Player __instance, bool __0)
        {
            // Returning false skips the game's placement update for this call; __0 is the original
            // method's first argument.
            return UpgradeController.Placement(__instance, __0);
        }
        private static bool UnlockedPrefix(WearNTear __instance)
        {
            var id = __instance.GetComponent<ZNetView>();
            // Damage, removal and wear run normally for objects without a ZNetView or whose ZDO
            // Network.Locked reports as free; otherwise the original is skipped.
            return !id || !Network.Locked(id.GetZDO());
        }
        private void Update()
        {
            if (!compatible) return;
            // A failure is logged but compatible stays true, so the tick is tried again next
            // frame.
            try { Network.Tick(); }
            catch (Exception error) { Log.LogError("Upgrade update stopped safely: " + error); }
        }
        private void LateUpdate()
        {
            if (!compatible) return;
            // A render failure also hides the carousel so a broken overlay does not stay on
            // screen.
            try { Carousel.Render(); }
            catch (Exception error) { Carousel.Hide(); Log.LogWarning("Overlay unavailable: " + error.Message); }
            try { UpgradeHint.Render(); }
            catch (Exception error) { Log.LogWarning("Upgrade hint unavailable: " + error.Message); }
        }
        private void OnDestroy()
        {
            // Runs even when patching never happened; UnpatchSelf is skipped when no Harmony
            // instance exists.
            UpgradeController.Reset();
            Carousel.Destroy();
            UpgradeHint.Destroy();
            harmony?.UnpatchSelf();
        }
    }
}
