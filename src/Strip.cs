/*
 * Reduces copied prefabs to their visual parts by destroying components immediately, so the
 * hierarchy is already changed when the caller continues. ByName removes scripts matched by class
 * name. ToVisualOnly removes scripts whose assembly name starts with assembly_, then every
 * collider and rigidbody.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fylgja
{
    /// <summary>Removes game components from prefab copies.</summary>
    internal static class Strip
    {
        /// <summary>Destroys every MonoBehaviour of the named types found in the hierarchy.</summary>
        internal static void ByName(GameObject go, params string[] typeNames)
        {
            var names = new HashSet<string>(typeNames);
            foreach (MonoBehaviour component in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component && names.Contains(component.GetType().Name))
                {
                    Object.DestroyImmediate(component);
                }
            }
        }

        /// <summary>Destroys the game's own scripts, colliders and rigidbodies, leaving meshes, skins and animators.</summary>
        internal static void ToVisualOnly(GameObject go)
        {
            // Removal runs up to six passes, because Unity refuses to destroy a component while
            // another one still requires it, so one pass can leave scripts behind. The loop ends
            // early once a pass finds none.
            for (int pass = 0; pass < 6; pass++)
            {
                List<MonoBehaviour> components = go.GetComponentsInChildren<MonoBehaviour>(true)
                    .Where(c => c && c.GetType().Assembly.GetName().Name.StartsWith("assembly_"))
                    .ToList();
                if (components.Count == 0)
                {
                    break;
                }

                foreach (MonoBehaviour component in components)
                {
                    Object.DestroyImmediate(component);
                }
            }

            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(collider);
            }

            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }
        }
    }
}
