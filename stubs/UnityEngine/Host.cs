// Stand-in for the Unity engine's player loop: Frame runs one frame as the engine would, and Reset
// empties the scene between tests. Neither is Unity's API; they let the example and tests drive the mod.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<Component> s_components = new List<Component>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        /// <summary>Runs one frame of deltaTime seconds: Start for new behaviours, FixedUpdate, the
        /// physics step with its trigger messages, Update and LateUpdate, in execution order.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            List<MonoBehaviour> order = s_components.OfType<MonoBehaviour>()
                .OrderBy(b => { var a = b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true); return a == null ? 0 : a.order; })
                .ToList();
            Run(order, "Start");
            Run(order, "FixedUpdate");
            Physics.Step();
            Run(order, "Update");
            Run(order, "LateUpdate");
        }

        /// <summary>Forgets every object, so that the next frame starts from an empty scene.</summary>
        public static void Reset()
        {
            s_components.Clear();
            Physics.Reset();
        }

        private static void Run(List<MonoBehaviour> order, string message)
        {
            foreach (MonoBehaviour b in order)
            {
                if (b.m_destroyed || !b.m_awake || !b.gameObject.activeInHierarchy) continue;
                if (message == "Start")
                {
                    if (b.m_started) continue;
                    b.m_started = true;
                }
                Send(b, message);
            }
        }

        internal static void Wake(Component c)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if (b == null) return;
            if (!b.m_awake)
            {
                b.m_awake = true;
                Send(b, "Awake");
            }
            Send(b, "OnEnable");
        }

        internal static void Send(Component c, string message, params object[] args)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = Find(c.GetType(), message, args.Length);
            if (m == null) return;
            try
            {
                m.Invoke(c, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static MethodInfo Find(Type type, string message, int argc)
        {
            string key = type.FullName + "." + message;
            MethodInfo found;
            if (s_methods.TryGetValue(key, out found)) return found;
            for (Type t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == argc);
            }
            s_methods[key] = found;
            return found;
        }
    }
}
