// Stand-in for the small parts of the Unity engine that the mod touches: Time, Debug (to the
// console), Random, TextMesh and the inspector and script attributes. Not the engine itself.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3((float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f);
                while (v.magnitude < 0.01f || v.magnitude > 1f);
                return v.normalized;
            }
        }
    }

    public class TextMesh : Component
    {
        public string text;
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { }
    }

    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; private set; }
    }
}
