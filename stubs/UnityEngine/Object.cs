// Stand-in for the Unity engine (UnityEngine.dll): the base Object (instance ids, destroyed-equals-null,
// Destroy, Instantiate with hierarchy copy and reference remapping) and Resources.
// Plain working replacement for running the mod outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Object
{
    static int lastInstanceId;
    // Live objects keyed by instance id; ids only grow, so enumeration is creation order.
    internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();

    readonly int instanceId;
    string objectName = "";
    internal bool destroyed;
    bool destroying;

    public Object()
    {
        instanceId = ++lastInstanceId;
        Live.Add(instanceId, this);
    }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => objectName;
    internal virtual void SetName(string value) => objectName = value;

    public int GetInstanceID() => instanceId;

    /// <summary>Live objects of type T; components only while their object is active in hierarchy.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        Live.Values.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

    static bool IsAlive(Object o) => o is not null && !o.destroyed;
    public static implicit operator bool(Object o) => IsAlive(o);
    public static bool operator ==(Object a, Object b)
    {
        bool aliveA = IsAlive(a), aliveB = IsAlive(b);
        return aliveA && aliveB ? ReferenceEquals(a, b) : aliveA == aliveB;
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>
    /// Unity's Equals treats a destroyed object as equal to null, the same way == does. Here Equals
    /// is plain reference equality, so a destroyed object's Equals(null) returns false even though
    /// == null is true.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    void MarkDestroyed()
    {
        destroyed = true;
        Live.Remove(instanceId);
    }

    // Immediate in this stand-in: the object is gone when the call returns.
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.destroyed || obj.destroying) return;
        switch (obj)
        {
            case GameObject go: DestroyGameObject(go); break;
            case Transform _: Debug.LogError("Can't destroy a Transform on its own; destroy its GameObject instead."); break;
            case Component component: DestroyComponent(component); break;
            default: obj.MarkDestroyed(); break;
        }
    }

    static void DestroyGameObject(GameObject go)
    {
        go.destroying = true;
        foreach (var child in go.transform.Children.ToArray())
            if (!child.gameObject.destroyed && !child.gameObject.destroying) DestroyGameObject(child.gameObject);
        var components = go.Components.ToArray();
        foreach (var component in components)
        {
            component.destroying = true;
            if (component is MonoBehaviour behaviour && behaviour.awakened) MonoBehaviour.Send(behaviour, MonoBehaviour.Message.OnDestroy);
        }
        foreach (var component in components) component.MarkDestroyed();
        go.transform.Detach();
        go.MarkDestroyed();
    }

    static void DestroyComponent(Component component)
    {
        component.destroying = true;
        if (component is MonoBehaviour behaviour && behaviour.awakened) MonoBehaviour.Send(behaviour, MonoBehaviour.Message.OnDestroy);
        component.gameObject?.Components.Remove(component);
        component.MarkDestroyed();
    }

    public static T Instantiate<T>(T original) where T : Object => Clone(original, (source, copy) => { });

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Clone(original, (source, copy) =>
        {
            if (worldPositionStays)
            {
                // The unparented copy's local values are its world values; SetParent then keeps them.
                copy.transform.localPosition = source.transform.position;
                copy.transform.localRotation = source.transform.rotation;
                copy.transform.localScale = source.transform.lossyScale;
            }
            copy.transform.SetParentCore(parent, worldPositionStays);
        });

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, (source, copy) => copy.transform.SetPositionAndRotation(position, rotation));

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
        Instantiate<GameObject>(original, position, rotation);

    static T Clone<T>(T original, Action<GameObject, GameObject> place) where T : Object
    {
        if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var source = original switch
        {
            GameObject go => go,
            Component component => component.gameObject,
            _ => throw new NotSupportedException("This stand-in instantiates only GameObjects and Components, not " + original.GetType().Name + "."),
        };
        var map = new Dictionary<Object, Object>();
        var copy = CopyHierarchy(source, null, map);
        foreach (var pair in map)
            if (pair.Key is Component component && !(component is Transform)) CopyFields(component, (Component)pair.Value, map);
        copy.name = source.name + "(Clone)";
        place(source, copy);
        GameObject.AwakenHierarchy(copy);
        return (T)map[original];
    }

    static GameObject CopyHierarchy(GameObject source, Transform parentCopy, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.transform.GetType(), source.name) { layer = source.layer, tag = source.tag };
        copy.SetActiveSelf(source.activeSelf);
        map[source] = copy;
        map[source.transform] = copy.transform;
        copy.transform.CopyLocalFrom(source.transform);
        if (parentCopy is not null) copy.transform.SetParentCore(parentCopy, false);
        foreach (var component in source.Components)
        {
            if (component is Transform) continue;
            var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
            copy.Attach(componentCopy);
            map[component] = componentCopy;
        }
        foreach (var child in source.transform.Children) CopyHierarchy(child.gameObject, copy.transform, map);
        return copy;
    }

    // Copies the instance fields of every type from the runtime type down to (not including) Component,
    // so the engine's own state (id, owner, destroyed and lifecycle flags) stays the copy's own.
    static void CopyFields(Component source, Component copy, Dictionary<Object, Object> map)
    {
        // Unity's Instantiate copies only serialized fields (public or SerializeField, non-static,
        // not NonSerialized) and gives the copy new instances of serializable plain classes and
        // lists. This stub copies every instance field, including private, readonly and
        // NonSerialized ones. Any reference value other than an Object, a one-dimensional Object
        // array or a List of Objects is shared with the source rather than duplicated.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
            foreach (var field in type.GetFields(flags))
                field.SetValue(copy, Remap(field.GetValue(source), map));
    }

    static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object obj:
                return map.TryGetValue(obj, out var copy) ? copy : obj;
            case Array array when array.Rank == 1 && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                return newArray;
            case IList list when IsObjectList(list.GetType()):
                var newList = (IList)Activator.CreateInstance(list.GetType());
                foreach (var item in list) newList.Add(Remap(item, map));
                return newList;
            default:
                return value;
        }
    }

    static bool IsObjectList(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]);
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Values.OfType<T>().ToArray();
}
