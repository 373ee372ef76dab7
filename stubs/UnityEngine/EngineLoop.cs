// Stand-in for the Unity engine (UnityEngine.dll): the frame loop driven by the host (EngineLoop), Time,
// Input with host setters, and KeyCode. Plain working replacement for running the mod outside the game.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

// Host facing, stand-in only: the host calls Frame once per simulated frame and Reset between runs.
public static class EngineLoop
{
    public static void Frame(float deltaTime = 1f / 60f)
    {
        Time.Advance(deltaTime);
        foreach (var behaviour in Behaviours())
        {
            if (!Runs(behaviour)) continue;
            if (!behaviour.started)
            {
                behaviour.started = true;
                MonoBehaviour.Send(behaviour, MonoBehaviour.Message.Start);
                if (!Runs(behaviour)) continue;
            }
            MonoBehaviour.Send(behaviour, MonoBehaviour.Message.Update);
        }
        foreach (var behaviour in Behaviours())
            if (behaviour.started && Runs(behaviour)) MonoBehaviour.Send(behaviour, MonoBehaviour.Message.LateUpdate);
        Input.EndFrame();
    }

    // Destroys every live root object (running OnDestroy), then forgets all objects, Time and Input.
    public static void Reset()
    {
        foreach (var root in Object.Live.Values.OfType<GameObject>().Where(go => go.transform.parent is null).ToArray())
            Object.Destroy(root);
        Object.Live.Clear();
        Time.Reset();
        Input.Reset();
    }

    // A snapshot in creation order, so behaviours added or destroyed meanwhile don't disturb the pass.
    static MonoBehaviour[] Behaviours() => Object.Live.Values.OfType<MonoBehaviour>().ToArray();

    static bool Runs(MonoBehaviour behaviour) =>
        !behaviour.destroyed && behaviour.awakened && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float delta)
    {
        deltaTime = delta;
        time += delta;
        unscaledTime += delta;
        frameCount++;
    }

    internal static void Reset()
    {
        deltaTime = time = unscaledTime = 0f;
        frameCount = 0;
    }
}

public static class Input
{
    static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
    static readonly HashSet<KeyCode> pressedKeys = new HashSet<KeyCode>();
    static readonly HashSet<int> clickedButtons = new HashSet<int>();

    public static bool GetKey(KeyCode key) => heldKeys.Contains(key) || (IsMouseKey(key) && clickedButtons.Contains(key - KeyCode.Mouse0));
    public static bool GetMouseButtonDown(int button) => clickedButtons.Contains(button) || pressedKeys.Contains(KeyCode.Mouse0 + button);
    public static Vector2 mouseScrollDelta { get; private set; }

    static bool IsMouseKey(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;

    // Host setters, stand-in only. A key that goes from released to held counts as pressed for the
    // coming frame; a click and a scroll last for the coming frame only.
    public static void SetKey(KeyCode key, bool held)
    {
        if (!held) heldKeys.Remove(key);
        else if (heldKeys.Add(key)) pressedKeys.Add(key);
    }

    public static void ClickMouseButton(int button) => clickedButtons.Add(button);
    public static void Scroll(float y) => mouseScrollDelta = new Vector2(0f, mouseScrollDelta.y + y);

    internal static void EndFrame()
    {
        pressedKeys.Clear();
        clickedButtons.Clear();
        mouseScrollDelta = Vector2.zero;
    }

    internal static void Reset()
    {
        EndFrame();
        heldKeys.Clear();
    }
}

public enum KeyCode
{
    None = 0,
    RightAlt = 307,
    LeftAlt = 308,
    Mouse0 = 323, Mouse6 = 329,
}
