// Stand-in for the Unity engine's physics: sphere colliders, rigidbody state, OverlapSphere,
// IgnoreCollision and the trigger messages of a physics step. No simulation; not the engine itself.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity physics with no simulation. Colliders are the registered active components,
    /// and two colliders overlap when their centres lie within the sum of their sphere radii. Step
    /// compares this step's trigger pairs with the last step's to send enter and exit messages.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
    }

    public class Collider : Component
    {
        public bool isTrigger;

        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        internal virtual float Radius { get { return 0f; } }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override float Radius { get { return radius; } }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool detectCollisions = true;
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// The pair is only recorded, and neither Step nor OverlapSphere checks it here; Unity also
        /// suppresses trigger messages between ignored colliders.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore)
            {
                s_ignored.Add((a, b));
                s_ignored.Add((b, a));
            }
            else
            {
                s_ignored.Remove((a, b));
                s_ignored.Remove((b, a));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) { return s_ignored.Contains((a, b)); }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Live().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                && Vector3.Distance(c.transform.position, position) <= radius + c.Radius).ToArray();
        }

        private static List<Collider> Live()
        {
            return Host.s_components.OfType<Collider>().Where(c => c.gameObject.activeInHierarchy).ToList();
        }

        /// <summary>Sends OnTriggerEnter and OnTriggerExit, to both sides, for each solid collider that
        /// starts or stops overlapping a trigger. A destroyed or inactive collider sends no exit.</summary>
        internal static void Step()
        {
            List<Collider> live = Live();
            var touching = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in live.Where(c => c.isTrigger))
            {
                foreach (Collider other in live.Where(c => !c.isTrigger && c.gameObject != trigger.gameObject))
                {
                    if (Vector3.Distance(trigger.transform.position, other.transform.position) <= trigger.Radius + other.Radius) touching.Add((trigger, other));
                }
            }
            foreach ((Collider, Collider) pair in touching.Where(p => !s_touching.Contains(p)).ToList()) Notify(pair, "OnTriggerEnter");
            foreach ((Collider, Collider) pair in s_touching.Where(p => !touching.Contains(p) && live.Contains(p.Item1) && live.Contains(p.Item2)).ToList()) Notify(pair, "OnTriggerExit");
            s_touching = touching;
        }

        private static void Notify((Collider, Collider) pair, string message)
        {
            foreach (Component c in pair.Item1.gameObject.m_components.ToArray()) Host.Send(c, message, pair.Item2);
            foreach (Component c in pair.Item2.gameObject.m_components.ToArray()) Host.Send(c, message, pair.Item1);
        }

        internal static void Reset()
        {
            s_ignored.Clear();
            s_touching.Clear();
        }
    }
}
