// Stand-in for the Unity engine (UnityEngine.dll): JsonUtility (fields from JSON, parsed by
// System.Text.Json), the SerializeField attribute and Debug logging to the console.
// Plain working replacement for running the mod outside the game.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public static class JsonUtility
{
    static readonly JsonSerializerOptions options = new JsonSerializerOptions
    {
        IncludeFields = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
    };

    // Fills the public and [SerializeField] instance fields of a new T by name; properties are not read.
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);

    static void FieldsOnly(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        for (int i = info.Properties.Count - 1; i >= 0; i--)
        {
            var member = info.Properties[i].AttributeProvider;
            if (member is PropertyInfo || member is FieldInfo { IsNotSerialized: true }) info.Properties.RemoveAt(i);
        }
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var type = info.Type; type is not null && type != typeof(object); type = type.BaseType)
            foreach (var field in type.GetFields(flags))
            {
                if (field.IsNotSerialized || !field.IsDefined(typeof(SerializeField), false)) continue;
                var property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                property.Get = field.GetValue;
                property.Set = field.SetValue;
                info.Properties.Add(property);
            }
    }
}

public static class Debug
{
    public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
}
