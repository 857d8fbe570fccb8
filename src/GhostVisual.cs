/*
 * Prepares the companion's look once and stamps out a lit copy each time it appears. BuildTemplate
 * must run first: it clones the vanilla Ghost prefab under a hidden, persistent holder and strips
 * it down to meshes and animators. Create instantiates that template, or a small sphere when there
 * is none, and attaches a point light in the spirit colour.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Fylgja
{
    /// <summary>
    /// Builds the fylgja's appearance once, from a copy of the vanilla ghost prefab with everything the
    /// game defined stripped away, and instantiates that copy on each summoning.
    /// </summary>
    internal static class GhostVisual
    {
        /// <summary>Soft blue of the light the fylgja carries.</summary>
        internal static readonly Color Spirit = new Color(0.6f, 0.8f, 1f);

        private static GameObject s_holder;
        private static GameObject s_template;

        internal static void BuildTemplate()
        {
            s_holder = new GameObject("FylgjaTemplateHolder");
            s_holder.SetActive(false); // the template is never shown, only copied from
            // Keeps the holder and its template alive across scene loads so Create can keep
            // copying it.
            Object.DontDestroyOnLoad(s_holder);

            GameObject prefab = PrefabManager.Instance.GetPrefab("Ghost");
            // Without the prefab s_template stays null, so every later Create falls back to the
            // sphere.
            if (!prefab)
            {
                FylgjaPlugin.Log.LogWarning("Vanilla prefab 'Ghost' not found, the fylgja will appear as a wisp");
                return;
            }

            GameObject copy = Object.Instantiate(prefab, s_holder.transform, false);
            copy.name = "FylgjaGhostTemplate";
            Strip.ToVisualOnly(copy);
            foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
            {
                // With root motion off, the animation cannot move the object away from where it
                // was placed. AlwaysAnimate keeps the animation playing when the object is off
                // screen.
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            s_template = copy;
        }

        internal static GameObject Create(Vector3 position)
        {
            GameObject instance = s_template
                ? Object.Instantiate(s_template, position, Quaternion.identity)
                : GameObject.CreatePrimitive(PrimitiveType.Sphere);
            if (!s_template)
            {
                Collider collider = instance.GetComponent<Collider>();
                if (collider)
                {
                    Object.Destroy(collider);
                }

                instance.transform.position = position + Vector3.up;
                instance.transform.localScale = Vector3.one * 0.3f;
            }

            instance.name = "Fylgja";
            Light light = instance.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Spirit;
            light.range = 4f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
            return instance;
        }
    }
}
