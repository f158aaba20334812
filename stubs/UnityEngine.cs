// Stand-in for the Unity engine (UnityEngine): objects, game objects and components, coroutines,
// PlayerPrefs and time, with one frame step that the host's part calls. No scene, renderer or physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    /// <summary>Every object not yet destroyed, in creation order.</summary>
    private static readonly List<Object> Live = new();

    protected Object() => Live.Add(this);

    public virtual string name { get; set; }

    internal bool IsLive => Live.Contains(this);

    public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

    /// <summary>Destroys at once; a component gets its OnDestroy, a game object loses its components.</summary>
    public static void Destroy(Object target)
    {
        if (!Live.Remove(target))
            return;
        if (target is GameObject gameObject)
            foreach (Component component in gameObject.components.ToArray())
                Destroy(component);
        else if (target is Component component)
        {
            component.gameObject.components.Remove(component);
            Call(component, "OnDestroy");
        }
    }

    /// <summary>Calls a message such as Awake or Update, as the engine does, where the type has one.</summary>
    internal static void Call(Object target, string message)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method != null)
            {
                method.Invoke(target, null);
                return;
            }
        }
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name) => this.name = name;

    public Transform transform { get; } = new Transform();

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        Call(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }
}

public class MonoBehaviour : Component
{
    internal static readonly List<Coroutine> Running = new();

    /// <summary>Runs the routine at once up to its first yield, then one yield a frame.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(this, routine);
        Running.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) => Running.Remove(routine);

    internal static void StepCoroutines()
    {
        foreach (Coroutine coroutine in Running.ToArray())
            if (Running.Contains(coroutine))
                coroutine.Step();
    }
}

public sealed class Coroutine
{
    private readonly MonoBehaviour owner;
    private readonly IEnumerator routine;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        this.routine = routine;
    }

    /// <summary>A routine ends when it finishes or its behaviour is destroyed.</summary>
    internal void Step()
    {
        if (!owner.IsLive || !routine.MoveNext())
            MonoBehaviour.Running.Remove(this);
    }
}

public sealed class Transform
{
    public Vector3 position;
}

public sealed class Sprite : Object
{
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public static class PlayerPrefs
{
    private static readonly Dictionary<string, string> Values = new();

    public static string GetString(string key, string defaultValue) =>
        Values.TryGetValue(key, out string value) ? value : defaultValue;

    public static void SetString(string key, string value) => Values[key] = value;
}

public static class Time
{
    public static float realtimeSinceStartup { get; internal set; }
}

/// <summary>The host's part of the engine loop.</summary>
public static class Frame
{
    public const float Seconds = 0.1f;

    /// <summary>One frame: Update on each live behaviour, each coroutine on by one yield, then the clock.</summary>
    public static void Next()
    {
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            if (behaviour.IsLive)
                Object.Call(behaviour, "Update");
        MonoBehaviour.StepCoroutines();
        Time.realtimeSinceStartup += Seconds;
    }
}
