// Stand-in for Unity's Time, Input, layers and physics queries: time advances by the host's frame
// step, keys are pressed by the host for one frame, and sphere overlaps test live colliders by
// layer and distance.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>The host presses a key: it is down during the next frame only.</summary>
        public static void PressKey(KeyCode key) { s_down.Add(key); }

        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetKey(KeyCode key) { return s_down.Contains(key); }

        internal static void EndFrame() { s_down.Clear(); }
    }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 },
            { "static_solid", 15 }, { "piece_nonsolid", 16 }, { "Default_small", 20 }, { "vehicle", 28 },
        };

        public static int NameToLayer(string name) { return s_layers.TryGetValue(name, out int layer) ? layer : -1; }

        public static int GetMask(params string[] names)
        {
            return names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
    }

    public class Rigidbody : Component { }

    public static class Physics
    {
        /// <summary>Live colliders on the masked layers whose object lies within the radius.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (count >= results.Length) break;
                if (!collider.enabled || (layerMask & 1 << collider.gameObject.layer) == 0) continue;
                if (Vector3.Distance(collider.transform.position, position) <= radius) results[count++] = collider;
            }
            return count;
        }
    }
}
