/*
 * Draws a pulsing ring and a rune badge over each tracked pin on the map, and suppresses the
 * game's single and double map clicks while Ctrl or Shift is held. After every Minimap.UpdatePins
 * call, the postfix first destroys overlays that have gone stale. It then builds any missing
 * overlays and recolours and rescales the live ones from FylgjaPlugin.Tracks. Overlays are kept
 * between frames in a static dictionary keyed by pin. RuneTextures renders rune glyphs into cached
 * textures and sprites, which these overlays and SkyBeacon share.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Fylgja
{
    /// <summary>
    /// Per-pin tracking record. MapMarker reads Pin, Slot, Color and Arrived from it. Slot picks
    /// the rune glyph modulo the rune count, so slot 12 shows the same glyph as slot 0.
    /// </summary>
    internal class Tracked
    {
        public Minimap.PinData Pin;
        public int Slot;
        public Color Color;
        public SkyBeacon Beacon;
        public Arrival Mode;
        public bool Arrived;
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class MapMarker
    {
        private class Mark
        {
            public GameObject Root;
            public Image Ring;
            public Image Rune;
        }

        private static readonly Dictionary<Minimap.PinData, Mark> Marks = new Dictionary<Minimap.PinData, Mark>();
        private static readonly List<Minimap.PinData> Stale = new List<Minimap.PinData>();
        private static Sprite _ringSprite;

        private static void Postfix()
        {
            List<Tracked> tracked = FylgjaPlugin.Tracks;
            Stale.Clear();
            // Stale keys are collected first and removed in a second loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (var kv in Marks)
            {
                // A mark is stale when FylgjaPlugin.Find no longer returns its pin, its Root was
                // destroyed, or the pin has no UI element. It is also stale when Root hangs under
                // an element other than the pin's current one, so a replacement element gets a
                // freshly built mark.
                if (FylgjaPlugin.Find(kv.Key) == null || kv.Value.Root == null || kv.Key.m_uiElement == null || kv.Value.Root.transform.parent != kv.Key.m_uiElement)
                {
                    Stale.Add(kv.Key);
                }
            }
            for (int i = 0; i < Stale.Count; i++)
            {
                Mark mark = Marks[Stale[i]];
                if (mark.Root != null)
                {
                    Object.Destroy(mark.Root);
                }
                Marks.Remove(Stale[i]);
            }

            // Shared pulse factor of 1 ± 0.07 with a period of 2π/3.2 ≈ 1.96 s. Using unscaledTime
            // keeps it moving when the game's time scale changes.
            float throb = 1f + 0.07f * Mathf.Sin(Time.unscaledTime * 3.2f);
            for (int i = 0; i < tracked.Count; i++)
            {
                Minimap.PinData pin = tracked[i].Pin;
                if (pin.m_uiElement == null)
                {
                    continue;
                }
                Mark mark;
                // Marks are built once per pin and afterwards only recoloured, so a later Slot
                // change does not swap an existing rune.
                if (!Marks.TryGetValue(pin, out mark))
                {
                    mark = Build(pin.m_uiElement, tracked[i].Slot);
                    Marks[pin] = mark;
                }
                Color color = tracked[i].Color;
                if (tracked[i].Arrived)
                {
                    color.a = 0.45f;
                }
                mark.Ring.color = color;
                mark.Rune.color = color;
                // Only the ring pulses. Arrived pins stay at scale 1, and the rune badge never
                // scales.
                float scale = tracked[i].Arrived ? 1f : throb;
                mark.Ring.rectTransform.localScale = new Vector3(scale, scale, 1f);
            }
        }

        private static Mark Build(RectTransform parent, int slot)
        {
            Mark mark = new Mark();
            mark.Root = new GameObject("Fylgja_Mark", typeof(RectTransform));
            RectTransform root = (RectTransform)mark.Root.transform;
            root.SetParent(parent, false);
            // Root stretches exactly over the pin element, so the ring and rune follow its size
            // and position. SetAsLastSibling draws it above the element's other children.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.SetAsLastSibling();

            mark.Ring = NewImage("Ring", root, RingSprite());
            mark.Ring.rectTransform.anchorMin = Vector2.zero;
            mark.Ring.rectTransform.anchorMax = Vector2.one;
            // The ring overhangs every edge by 9 units, so a 32-unit pin icon gets a 50-unit ring.
            mark.Ring.rectTransform.offsetMin = new Vector2(-9f, -9f);
            mark.Ring.rectTransform.offsetMax = new Vector2(9f, 9f);

            mark.Rune = NewImage("Rune", root, RuneTextures.GetSprite(slot));
            RectTransform rt = mark.Rune.rectTransform;
            // The anchor sits at the parent's top-right corner with a bottom-left pivot, shifted 6
            // units up and right, which places the 18-unit badge just outside that corner.
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 0f);
            rt.sizeDelta = new Vector2(18f, 18f);
            rt.anchoredPosition = new Vector2(6f, 6f);
            return mark;
        }

        private static Image NewImage(string name, RectTransform parent, Sprite sprite)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            // Disabling raycasts keeps the overlay from intercepting pointer events meant for the
            // map.
            img.raycastTarget = false;
            return img;
        }

        private static Sprite RingSprite()
        {
            if (_ringSprite != null)
            {
                return _ringSprite;
            }
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixel centres map to -1..1. The ring reaches full alpha at r = 0.82 and zero
                    // 0.1 away; the glow peaks at 0.35 and reaches zero 0.28 away. At r = 0.87,
                    // ring 0.5 plus glow 0.35 × (1 − 0.05/0.28) ≈ 0.29 gives alpha ≈ 0.79.
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.1f);
                    float glow = Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.28f) * 0.35f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(ring + glow)));
                }
            }
            tex.Apply();
            _ringSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            return _ringSprite;
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class BlockLeftClick
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips Minimap.OnMapLeftClick, so a left click with
        /// either Control or either Shift key held never reaches the game's handler.
        /// </summary>
        private static bool Prefix()
        {
            return !ModifierHeld();
        }

        internal static bool ModifierHeld()
        {
            return Input.GetKey(KeyCode.LeftControl)
                || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift);
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    internal static class BlockDoubleClick
    {
        private static bool Prefix()
        {
            return !BlockLeftClick.ModifierHeld();
        }
    }

    internal static class RuneTextures
    {
        // Twelve rune glyphs as 0..1 line segments.
        private static readonly float[][] Runes = new float[][]
        {
            new float[] { 0.35f, 0.05f, 0.35f, 0.95f, 0.35f, 0.65f, 0.75f, 0.92f, 0.35f, 0.38f, 0.75f, 0.65f },
            new float[] { 0.22f, 0.9f, 0.78f, 0.1f, 0.22f, 0.1f, 0.78f, 0.9f },
            new float[] { 0.5f, 0.05f, 0.5f, 0.95f, 0.5f, 0.95f, 0.2f, 0.64f, 0.5f, 0.95f, 0.8f, 0.64f },
            new float[] { 0.5f, 0.95f, 0.82f, 0.62f, 0.82f, 0.62f, 0.5f, 0.3f, 0.5f, 0.3f, 0.18f, 0.62f, 0.18f, 0.62f, 0.5f, 0.95f, 0.5f, 0.3f, 0.25f, 0.05f, 0.5f, 0.3f, 0.75f, 0.05f },
            new float[] { 0.3f, 0.05f, 0.3f, 0.95f, 0.7f, 0.05f, 0.7f, 0.95f, 0.3f, 0.38f, 0.7f, 0.62f },
            new float[] { 0.68f, 0.95f, 0.32f, 0.62f, 0.32f, 0.62f, 0.68f, 0.38f, 0.68f, 0.38f, 0.32f, 0.05f },
            new float[] { 0.72f, 0.82f, 0.3f, 0.5f, 0.3f, 0.5f, 0.72f, 0.18f },
            new float[] { 0.3f, 0.05f, 0.3f, 0.95f, 0.3f, 0.95f, 0.7f, 0.72f, 0.7f, 0.72f, 0.7f, 0.05f },
            new float[] { 0.3f, 0.05f, 0.3f, 0.95f, 0.3f, 0.95f, 0.7f, 0.75f, 0.7f, 0.75f, 0.3f, 0.55f },
            new float[] { 0.3f, 0.05f, 0.3f, 0.95f, 0.3f, 0.95f, 0.7f, 0.75f, 0.3f, 0.68f, 0.7f, 0.48f },
            new float[] { 0.3f, 0.05f, 0.3f, 0.95f, 0.3f, 0.75f, 0.7f, 0.55f, 0.7f, 0.55f, 0.3f, 0.35f },
            new float[] { 0.3f, 0.05f, 0.3f, 0.95f, 0.3f, 0.95f, 0.7f, 0.75f, 0.7f, 0.75f, 0.3f, 0.5f, 0.3f, 0.5f, 0.72f, 0.05f }
        };

        private static readonly Texture2D[] Textures = new Texture2D[Runes.Length];
        private static readonly Sprite[] Sprites = new Sprite[Runes.Length];

        public static int Count { get { return Runes.Length; } }

        public static Texture2D Get(int slot)
        {
            // Slots wrap around the table, e.g. slot 13 maps to glyph 1.
            int i = slot % Runes.Length;
            if (Textures[i] == null)
            {
                Textures[i] = Draw(Runes[i]);
            }
            return Textures[i];
        }

        public static Sprite GetSprite(int slot)
        {
            int i = slot % Runes.Length;
            if (Sprites[i] == null)
            {
                // Because i is already wrapped, Get(i) hits the same cache entry. The sprite spans
                // the whole texture with a centred pivot.
                Texture2D tex = Get(i);
                Sprites[i] = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            return Sprites[i];
        }

        /// <summary>
        /// Renders one glyph as white RGB with the shape in alpha. Each group of four floats in
        /// strokes is one segment (ax, ay, bx, by) in 0..1 texture space, with y pointing up as
        /// texture rows do.
        /// </summary>
        private static Texture2D Draw(float[] strokes)
        {
            const int n = 64;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            const float radius = 0.045f;
            const float soft = 0.03f;
            const float corona = 220f;
            for (int y = 0; y < n; y++)
            {
                float fy = (y + 0.5f) / n;
                for (int x = 0; x < n; x++)
                {
                    float fx = (x + 0.5f) / n;
                    // Nearest distance to any stroke segment, plus a faint exponential
                    // falloff around the whole glyph.
                    float best = 10f;
                    for (int s = 0; s < strokes.Length; s += 4)
                    {
                        best = Mathf.Min(best, DistanceToSegment(fx, fy, strokes[s], strokes[s + 1], strokes[s + 2], strokes[s + 3]));
                    }
                    // core is 1 within radius of a stroke and fades to 0 at radius + soft = 0.075;
                    // at distance 0.06 it is 1 − 0.015/0.03 = 0.5. glow adds 0.45 × exp(−220·d²),
                    // about 0.05 at d = 0.1.
                    float core = Mathf.Clamp01(1f - (best - radius) / soft);
                    float glow = Mathf.Exp(-best * best * corona) * 0.45f;
                    // edge takes alpha to 0 at the border and reaches 1 about 0.071 of the width
                    // inside it. The outermost pixel centre gets 0.0078 × 14 ≈ 0.11.
                    float edge = Mathf.Clamp01((0.5f - Mathf.Max(Mathf.Abs(fx - 0.5f), Mathf.Abs(fy - 0.5f))) * 14f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(core + glow) * edge));
                }
            }
            tex.Apply();
            return tex;
        }

        private static float DistanceToSegment(float px, float py, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax;
            float vy = by - ay;
            // t is the projection of P onto AB, clamped to the segment, so points past either end
            // measure to that endpoint. For example, A(0,0), B(1,0), P(2,1) gives t = 1 and
            // distance √2 ≈ 1.41.
            float t = Mathf.Clamp01(((px - ax) * vx + (py - ay) * vy) / (vx * vx + vy * vy));
            float dx = ax + vx * t - px;
            float dy = ay + vy * t - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }
}
