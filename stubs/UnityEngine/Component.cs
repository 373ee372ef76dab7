// Stand-in for the Unity engine (UnityEngine.dll): Component, Behaviour and MonoBehaviour with the engine
// messages (Awake, OnEnable, Start, Update, LateUpdate, OnDestroy) found by reflection.
// Plain working replacement for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine;

public class Component : Object
{
    // Lifecycle state used by MonoBehaviour; kept here so Instantiate never copies it.
    internal bool awakened, started;

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject?.transform;
    internal override string GetName() => gameObject?.name;
    internal override void SetName(string value)
    {
        if (gameObject is not null) gameObject.name = value;
    }
    public bool CompareTag(string tag) => gameObject.CompareTag(tag);

    public T GetComponent<T>() => gameObject is null ? default : gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject?.GetComponentsInChildren<T>(includeInactive) ?? new T[0];
    public T GetComponentInParent<T>() => gameObject is null ? default : gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject is not null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal enum Message { Awake, OnEnable, Start, Update, LateUpdate, OnDestroy }

    static readonly string[] messageNames = Enum.GetNames(typeof(Message));
    static readonly Dictionary<Type, MethodInfo[]> messagesByType = new Dictionary<Type, MethodInfo[]>();

    // Parameterless methods of any access, declared in the runtime type or a base type; cached per type.
    static MethodInfo[] MessagesOf(Type type)
    {
        if (messagesByType.TryGetValue(type, out var messages)) return messages;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        messages = new MethodInfo[messageNames.Length];
        for (int i = 0; i < messageNames.Length; i++)
            for (var t = type; messages[i] is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                messages[i] = t.GetMethod(messageNames[i], flags, null, Type.EmptyTypes, null);
        messagesByType[type] = messages;
        return messages;
    }

    // Exceptions thrown by a message reach the host unwrapped.
    internal static void Send(MonoBehaviour behaviour, Message message)
    {
        var method = MessagesOf(behaviour.GetType())[(int)message];
        if (method is null) return;
        try { method.Invoke(behaviour, null); }
        catch (TargetInvocationException e) when (e.InnerException is not null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    // Awake once, then OnEnable when the behaviour is enabled.
    internal static void Awaken(MonoBehaviour behaviour)
    {
        if (behaviour.awakened || behaviour.destroyed) return;
        behaviour.awakened = true;
        Send(behaviour, Message.Awake);
        if (behaviour && behaviour.isActiveAndEnabled) Send(behaviour, Message.OnEnable);
    }
}
