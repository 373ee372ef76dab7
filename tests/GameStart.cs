using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuildPieceSwap.Tests
{
    /// <summary>
    /// Starts the game the way the README's start does: the mod loader loads the plug-in, the world
    /// starts, the player spawns with the hammer; frames then run the plug-in as the game runs it.
    /// Disposing ends the game (the plug-in's OnDestroy included).
    /// </summary>
    public sealed class GameStart : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        readonly TextWriter console = Console.Out;
        public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "bps-test-" + Guid.NewGuid().ToString("N"));
        public Player Player;

        public GameStart(string version = "1.0.21", bool world = true, Action beforeWorld = null)
        {
            EngineLoop.Reset();
            Console.SetOut(Log);
            global::Version.Current = version;
            Paths.ConfigPath = ConfigPath;
            Directory.CreateDirectory(ConfigPath);
            Chainloader.Load(typeof(Plugin));
            beforeWorld?.Invoke();
            if (!world) return;
            World.Start(savePath: Path.Combine(ConfigPath, "world.db"));
            Player = World.SpawnPlayer(Vector3.zero);
            World.EquipHammer(Player);
            World.Place("piece_workbench", new Vector3(4, 0, 0), Quaternion.identity);
            Frames(3);
        }

        public void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }

        public void Give(string item, int amount) => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        public int Count(string item) => Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>Looks at the piece with Alt held, steps the wheel, and left-clicks; frames run until the status settles.</summary>
        public void Swap(GameObject piece, int wheelSteps = 0, int frames = 120)
        {
            Player.m_lookAt = piece.transform.position;
            Input.SetKey(KeyCode.LeftAlt, true);
            Frames(2);
            for (int i = 0; i < wheelSteps; i++) { Input.Scroll(-1f); Frames(1); }
            Input.ClickMouseButton(0);
            Frames(frames);
        }

        public static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<GameObject>().LastOrDefault(g => g.name == name);
        public static GameObject Instance(ZDO zdo) => ZNetScene.instance.FindInstance(zdo).gameObject;

        public void Dispose()
        {
            EngineLoop.Reset();
            Console.SetOut(console);
            global::Version.Current = "1.0.21";
            try { Directory.Delete(ConfigPath, true); } catch (IOException) { }
        }
    }
}
