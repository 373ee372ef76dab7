// Stand-in for the Unity engine (UnityEngine.dll): GameObject (components, tag and layer, active state,
// component lookups over the hierarchy). Plain working replacement for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new List<Component>();
    bool activeSelfValue = true;

    public GameObject(string name) : this(name, Type.EmptyTypes) { }

    // A Transform type among the components picks the kind of transform; the rest are added.
    public GameObject(string name, params Type[] components)
        : this(components.FirstOrDefault(type => typeof(Transform).IsAssignableFrom(type)) ?? typeof(Transform), name)
    {
        foreach (var type in components)
            if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }

    internal GameObject(Type transformType, string name)
    {
        this.name = name;
        transform = (Transform)Activator.CreateInstance(transformType, true);
        Attach(transform);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string tag) => this.tag == tag;

    public bool activeSelf => activeSelfValue;
    public bool activeInHierarchy
    {
        get
        {
            for (var t = transform; t is not null; t = t.parent)
                if (!t.gameObject.activeSelfValue) return false;
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (activeSelfValue == value) return;
        activeSelfValue = value;
        if (value) AwakenHierarchy(this);
    }

    internal void SetActiveSelf(bool value) => activeSelfValue = value;

    internal void Attach(Component component)
    {
        component.gameObject = this;
        Components.Add(component);
    }

    // Awakens the not yet awakened behaviours of an object that is active in hierarchy, then of its
    // active children, parents before children.
    internal static void AwakenHierarchy(GameObject go)
    {
        if (go.destroyed || !go.activeInHierarchy) return;
        foreach (var component in go.Components.ToArray())
        {
            if (!go.activeInHierarchy) return;
            if (component is MonoBehaviour behaviour) MonoBehaviour.Awaken(behaviour);
        }
        foreach (var child in go.transform.Children.ToArray()) AwakenHierarchy(child.gameObject);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // A GameObject's transform kind is fixed at creation: asking for it returns the existing one
    // when it is of that type, else null.
    public Component AddComponent(Type componentType)
    {
        if (componentType is null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            throw new ArgumentException("AddComponent needs a non-abstract Component type, got " + componentType + ".");
        if (destroyed) throw new InvalidOperationException("The GameObject '" + name + "' has been destroyed.");
        if (typeof(Transform).IsAssignableFrom(componentType)) return componentType.IsInstanceOfType(transform) ? transform : null;
        var component = (Component)Activator.CreateInstance(componentType, true);
        Attach(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy) MonoBehaviour.Awaken(behaviour);
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (var component in Components)
            if (component is T match) return match;
        return default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => InHierarchy(includeInactive).SelectMany(go => go.Components).OfType<T>().ToArray();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
        {
            var match = t.gameObject.GetComponent<T>();
            if (match is not null) return match;
        }
        return default;
    }

    // This object then its descendants depth-first in child order, skipping inactive ones unless asked.
    List<GameObject> InHierarchy(bool includeInactive)
    {
        var result = new List<GameObject>();
        void Visit(GameObject go)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.Add(go);
            foreach (var child in go.transform.Children) Visit(child.gameObject);
        }
        Visit(this);
        return result;
    }
}
