/*
 * Draws a planned route in the world and keeps it between frames, rebuilding only when the
 * caller's key changes. Show decides whether to rebuild and activates the root. Build lays a line
 * through each step's stand position and puts a sphere over the target of each non-move step, up
 * to 120. Materials are created lazily and shared statically by all views: one base material from
 * the first shader found, and one tinted copy per step kind. Destroy removes the root together
 * with every marker parented to it.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Fylgja
{
    /// <summary>
    /// World-space display of a route: a thin line through the stand positions and a coloured
    /// marker at the target of every step that is not a plain move.
    /// </summary>
    internal sealed class RouteView
    {
        /// <summary>
        /// Caps the number of markers. Move steps do not count toward it, and steps past the cap
        /// still get their line points.
        /// </summary>
        private const int MaxMarkers = 120;

        private static Material s_material;
        private static bool s_materialTried;
        private static readonly Dictionary<StepKind, Material> s_markerMaterials = new Dictionary<StepKind, Material>();

        private readonly List<GameObject> m_markers = new List<GameObject>();
        private GameObject m_root;
        private LineRenderer m_line;
        private string m_builtFor;

        /// <summary>Shows the steps of a route, rebuilding only when the key changes.</summary>
        internal void Show(List<Step> steps, string key)
        {
            // A line needs at least two points, so empty or single-step routes only hide the
            // current display.
            if (steps == null || steps.Count < 2)
            {
                Hide();
                return;
            }

            // A destroyed or never-built root also forces a rebuild. If Build fails, m_builtFor
            // stays unchanged and the root is not activated, so the next call tries again; once
            // the first shader search has failed, though, GetMaterial returns null without
            // searching.
            if (!m_root || key != m_builtFor)
            {
                if (!Build(steps))
                {
                    return;
                }

                m_builtFor = key;
            }

            if (!m_root.activeSelf)
            {
                m_root.SetActive(true);
            }
        }

        internal void Hide()
        {
            if (m_root && m_root.activeSelf)
            {
                m_root.SetActive(false);
            }
        }

        internal void Destroy()
        {
            if (m_root)
            {
                Object.Destroy(m_root);
            }

            // Markers are children of the root and are destroyed with it. The stale references
            // left in m_markers are skipped by the null check in the next Build.
            m_root = null;
        }

        private bool Build(List<Step> steps)
        {
            Material material = GetMaterial();
            if (!material)
            {
                return false;
            }

            // The root and line are reused across rebuilds; only the points and markers are
            // replaced.
            if (!m_root)
            {
                m_root = new GameObject("FylgjaRoute");
                m_line = m_root.AddComponent<LineRenderer>();
                m_line.useWorldSpace = true;
                m_line.material = material;
                m_line.widthMultiplier = 0.06f;
                m_line.numCornerVertices = 2;
                m_line.startColor = new Color(0.6f, 0.85f, 1f, 0.7f);
                m_line.endColor = new Color(0.6f, 0.85f, 1f, 0.7f);
                m_line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                m_line.receiveShadows = false;
            }

            Vector3[] points = steps.Select(s => s.Stand + Vector3.up * 0.15f).ToArray();
            m_line.positionCount = points.Length;
            m_line.SetPositions(points);

            foreach (GameObject marker in m_markers)
            {
                if (marker)
                {
                    Object.Destroy(marker);
                }
            }

            m_markers.Clear();
            foreach (Step step in steps)
            {
                if (step.Kind == StepKind.Move)
                {
                    continue;
                }

                if (m_markers.Count >= MaxMarkers)
                {
                    break;
                }

                GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the marker takes no part in physics or raycasts.
                Collider coll = marker.GetComponent<Collider>();
                if (coll)
                {
                    Object.Destroy(coll);
                }

                marker.name = "FylgjaRouteMarker";
                marker.transform.SetParent(m_root.transform, false);
                marker.transform.position = step.Target + Vector3.up * 0.4f;
                marker.transform.localScale = Vector3.one * 0.25f;
                Renderer renderer = marker.GetComponent<Renderer>();
                if (renderer)
                {
                    renderer.sharedMaterial = MarkerMaterial(step.Kind, material);
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }

                m_markers.Add(marker);
            }

            return true;
        }

        private static Material GetMaterial()
        {
            // s_materialTried limits the shader search to one attempt, even when it finds nothing.
            if (s_material || s_materialTried)
            {
                return s_material;
            }

            s_materialTried = true;
            // Shader names are tried in this order, and the first one present wins.
            string[] candidates = { "Sprites/Default", "Unlit/Color", "Legacy Shaders/Particles/Alpha Blended" };
            foreach (string name in candidates)
            {
                Shader shader = Shader.Find(name);
                if (shader)
                {
                    s_material = new Material(shader);
                    return s_material;
                }
            }

            FylgjaPlugin.Log.LogWarning("No shader found for the route display, it stays hidden");
            return null;
        }

        private static Material MarkerMaterial(StepKind kind, Material baseMaterial)
        {
            // The cache is also checked for destroyed materials, so a material that Unity has
            // destroyed is recreated. baseMaterial only matters the first time a kind is seen.
            if (s_markerMaterials.TryGetValue(kind, out Material cached) && cached)
            {
                return cached;
            }

            var material = new Material(baseMaterial) { color = ColorFor(kind) };
            s_markerMaterials[kind] = material;
            return material;
        }

        private static Color ColorFor(StepKind kind)
        {
            // Ore, Fuel and Empty share the grey default. Move never reaches here because Build
            // skips it.
            switch (kind)
            {
                case StepKind.Take: return new Color(0.4f, 0.9f, 0.4f, 0.9f);
                case StepKind.Put: return new Color(1f, 0.6f, 0.2f, 0.9f);
                case StepKind.Use: return new Color(1f, 0.9f, 0.3f, 0.9f);
                case StepKind.Interact: return new Color(0.75f, 0.5f, 1f, 0.9f);
                case StepKind.Gather: return new Color(0.4f, 0.9f, 1f, 0.9f);
                case StepKind.Harvest: return new Color(0.7f, 1f, 0.3f, 0.9f);
                default: return new Color(0.8f, 0.8f, 0.8f, 0.9f);
            }
        }
    }
}
