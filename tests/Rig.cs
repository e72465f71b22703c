using System;
using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>What the host does for every test: an empty scene, a hand, frames at 90 a second.</summary>
public abstract class Rig
{
    protected const float Dt = 1f / 90f;

    protected Rig()
    {
        Host.Reset();
        SM.Played.Clear();
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Host.Frame(Dt);
    }

    /// <summary>Holds a hand's button down for the given frames, then lets go for one.</summary>
    protected static void Press(ref bool button, int frames)
    {
        button = true;
        Frames(frames);
        button = false;
        Frames(1);
    }

    protected static FVRViveHand Hand(bool streamlined = false)
    {
        FVRViveHand hand = new GameObject("hand").AddComponent<FVRViveHand>();
        hand.IsInStreamlinedMode = streamlined;
        return hand;
    }

    protected static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>Adds a component with its fields set before Awake, as a prefab would have them.</summary>
    protected static T Add<T>(GameObject go, Action<T> setup) where T : Component, new()
    {
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setup(c);
        go.SetActive(true);
        return c;
    }

    protected static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }
}
