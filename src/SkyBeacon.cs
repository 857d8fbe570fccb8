/*
 * Draws a world-space beacon for one pin: a vertical light thread from the ground under the pin up
 * to a camera-facing star, with the pin's rune beside it. Build lazily creates a persistent tree
 * of unit quads with generated textures. Render takes the camera and current target, fades the
 * beacon in or out, places every quad, and sets material colours from distance, daylight and
 * emphasis. Each star and rune exists three times: a depth-tested copy, an always-on-top ghost,
 * and a daylight-only boost. Destroy frees the objects, materials and textures.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Fylgja
{
    // A world pin marker: a thread of light rising from the pin's position, crowned by a
    // star sprite and the pin's rune.
    internal class SkyBeacon
    {
        /// <summary>
        /// Beacons farther than this, or than 0.6 of the far clip plane, are drawn closer along the
        /// view ray and shrunk by the same factor. This keeps their on-screen size while staying
        /// inside the clip range.
        /// </summary>
        private const float RenderRadius = 150f;
        /// <summary>
        /// Fade units per second, so a full fade in or out takes about 0.45 s.
        /// </summary>
        private const float FadeSpeed = 2.2f;
        private const float FarDistance = 600f;
        private const float NearDistance = 60f;
        private const float MinHeight = 40f;
        private const float RealThreadWidth = 0.7f;
        private const float RealStarSize = 4f;
        /// <summary>
        /// Ground height is queried only for pins within this flat distance.
        /// </summary>
        private const float GroundLoadedRange = 90f;
        private const float DayStarScale = 1.3f;

        private GameObject _root;
        private Transform _thread;
        private Transform _star;
        private Transform _starGhost;
        private Material _threadMat;
        private Material _starMat;
        private Material _starGhostMat;
        private readonly int _slot;
        private Transform _icon;
        // the rune icon gets its own ghost copy so it stays visible behind terrain too
        private Transform _iconGhost;
        private Material _iconMat;
        private Material _iconGhostMat;
        // an extra copy of the star/rune, lit only by daylight, so the flare can reach
        // past the material's normal intensity
        private Transform _starBoost;
        private Transform _iconBoost;
        private Material _starBoostMat;
        private Material _iconBoostMat;
        private static float _daylightRef;

        // the marker is fully emphasised while in focus and eases down otherwise
        private float _emphasis = 1f;
        /// <summary>
        /// Set far in the past, so no flare shows before the first Ignite as long as
        /// IgnitionSeconds is under about 100 s.
        /// </summary>
        private float _ignitionStart = -100f;

        public SkyBeacon(int slot)
        {
            _slot = slot;
        }
        private float _baseY;
        private float _baseVel;
        private bool _baseKnown;
        private float _fade;
        private bool _retired;
        /// <summary>
        /// The last target position keeps the beacon drawn while it fades out after Render starts
        /// receiving a null target.
        /// </summary>
        private Vector3 _lastTarget;
        private bool _hasLast;

        /// <summary>
        /// Retire alone does not fade. Finished turns true only after Render has been called with a
        /// null target long enough for _fade to fall below 0.001.
        /// </summary>
        public bool Finished { get { return _retired && _fade <= 0.001f; } }

        public void Retire()
        {
            _retired = true;
        }

        /// <summary>
        /// Restarts the flare window and drops the fade to 0, so the beacon fades back in from
        /// nothing.
        /// </summary>
        public void Ignite()
        {
            _ignitionStart = Time.time;
            _fade = 0f;
        }

        public void Destroy()
        {
            if (_root != null)
            {
                Object.Destroy(_root);
                // the generated textures and the materials live outside the object tree
                Object.Destroy(_threadMat.mainTexture);
                // Only the thread and star textures are destroyed. The star texture serves all
                // three star materials, and the rune texture stays in the RuneTextures cache for
                // other users of that slot.
                Object.Destroy(_starMat.mainTexture);
                foreach (Material mat in new[] { _threadMat, _starMat, _starGhostMat, _iconMat, _iconGhostMat, _starBoostMat, _iconBoostMat })
                {
                    Object.Destroy(mat);
                }
            }
            _root = null;
        }

        public void Render(Camera cam, Minimap.PinData target, Color color, bool focus)
        {
            // Emphasis eases between 1 and 0.55 at 2 per second, about 0.23 s for a full swing.
            _emphasis = Mathf.MoveTowards(_emphasis, focus ? 1f : 0.55f, Time.unscaledDeltaTime * 2f);
            if (target != null)
            {
                _lastTarget = target.m_pos;
                _hasLast = true;
            }
            float want = target != null ? 1f : 0f;
            _fade = Mathf.MoveTowards(_fade, want, Time.unscaledDeltaTime * FadeSpeed);
            // Nothing is built or drawn until a target has been seen. A faded-out beacon keeps its
            // objects but deactivates them, and a failed Build is retried on the next call.
            if (_fade <= 0.001f || !_hasLast)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
                return;
            }
            if (_root == null && !Build())
            {
                return;
            }
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            Vector3 cp = cam.transform.position;
            Vector3 off = new Vector3(_lastTarget.x - cp.x, 0f, _lastTarget.z - cp.z);
            float flatDist = off.magnitude;
            // With the camera almost straight above or below the pin, the horizontal direction is
            // undefined, so placement is skipped and the quads keep their previous transforms.
            if (flatDist < 0.1f)
            {
                return;
            }

            Vector3 dest = new Vector3(_lastTarget.x, GroundY(flatDist), _lastTarget.z);
            Vector3 toDest = dest - cp;
            float dist = toDest.magnitude;
            Vector3 horiz = new Vector3(toDest.x, 0f, toDest.z).normalized;

            // Example: with an elevation of 20° at a flat distance of 330, height = 330 × tan 20°
            // ≈ 120, which is above the 40 floor.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NearDistance, FarDistance, flatDist));
            float elev = Mathf.Lerp(FylgjaPlugin.MinElevation.Value, FylgjaPlugin.MaxElevation.Value, t) * Mathf.Deg2Rad;
            float height = Mathf.Max(MinHeight, flatDist * Mathf.Tan(elev));

            float renderR = Mathf.Min(RenderRadius, cam.farClipPlane * 0.6f);
            // At dist 600 with renderR 150, scale is 0.25. The beacon is drawn 150 away at a
            // quarter size, which leaves its angular size unchanged.
            float scale = dist > renderR ? renderR / dist : 1f;

            // World size of one screen pixel at the target's distance, used to convert the
            // pixel-based size settings. At dist 100, a 60° field of view and 1080 rows it is 2 ×
            // 100 × 0.577 / 1080 ≈ 0.107.
            float pixel = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Screen.height;
            // until the ignition window closes the star is enlarged, easing back down
            float surge = Mathf.Clamp01((Time.time - _ignitionStart) / Mathf.Max(0.01f, FylgjaPlugin.IgnitionSeconds.Value));
            // The flare decays quadratically. With IgnitionFlare 3, halfway through the window the
            // star is 1 + 2 × 0.25 = 1.5 times its size.
            float flare = 1f + (FylgjaPlugin.IgnitionFlare.Value - 1f) * (1f - surge) * (1f - surge);
            // brightness follows the game's day cycle, but never drops fully off
            float decl = 0.5f + 0.5f * Mathf.Cos(EnvDayFraction() * Mathf.PI * 2f);
            float twinkle = 0.92f + 0.08f * Mathf.Sin(Time.time * 1.7f);
            float bright = Mathf.Lerp(0.85f, 1.0f, decl) * twinkle * _fade * _emphasis;
            // the boost copies are gated on daylight, so they stay dark at night
            float day = Daylight();
            // out of focus the star narrows towards the thread's width
            float squarePhase = Mathf.InverseLerp(0.55f, 1f, _emphasis);
            float squareW = Mathf.Lerp(RealThreadWidth, 1f, squarePhase);
            Vector3 drawBase = cp + toDest * scale;
            float drawH = height * scale;
            Vector3 starPos = drawBase + Vector3.up * drawH;
            // The StarPixelSize setting drives the size, but it never goes below RealStarSize
            // world units before the distance, emphasis and daylight factors are applied.
            float realStar = Mathf.Max(FylgjaPlugin.StarPixelSize.Value * pixel, RealStarSize) * scale * squareW * Mathf.Lerp(1f, DayStarScale, day);
            float boostedStar = realStar * flare;
            Place(_starBoost, _starBoost, starPos, cam.transform.rotation, new Vector3(boostedStar, boostedStar, 1f));
            Place(_star, _starGhost, starPos, cam.transform.rotation, new Vector3(boostedStar, boostedStar, 1f));
            Color c = color;
            // rune icon, offset just to the right of the star
            if (_icon != null)
            {
                // The rune uses the unflared size, so it does not grow during ignition. It sits
                // just over one star width to the camera's right.
                float rune = realStar * 0.75f;
                Vector3 runePos = starPos + cam.transform.right * (realStar * 1.05f);
                Place(_icon, _iconGhost, runePos, cam.transform.rotation, new Vector3(rune, rune, 1f));
                Place(_iconBoost, _iconBoost, runePos, cam.transform.rotation, new Vector3(rune, rune, 1f));
                _iconBoostMat.color = new Color(c.r, c.g, c.b, bright * day);
                _iconMat.color = new Color(c.r, c.g, c.b, bright);
                float iconOccluded = Mathf.Clamp01(FylgjaPlugin.OccludedVisibility.Value);
                _iconGhostMat.color = new Color(c.r, c.g, c.b, bright * iconOccluded);
            }
            float realW = Mathf.Max(FylgjaPlugin.ThreadPixelWidth.Value * pixel, RealThreadWidth) * scale * squareW * Mathf.Lerp(1f, DayStarScale, day);
            _thread.position = drawBase + Vector3.up * (drawH * 0.5f);
            // The thread quad stays upright and turns only about the vertical axis toward the
            // camera. Centring it at half height with Y scale drawH makes it span from the ground
            // point to the star.
            _thread.rotation = Quaternion.LookRotation(horiz, Vector3.up);
            _thread.localScale = new Vector3(realW, drawH, 1f);
            // Thread brightness eases with daylight instead of snapping between two fixed levels.
            _threadMat.color = new Color(c.r, c.g, c.b, Mathf.Min(1f, bright * Mathf.Lerp(0.85f, 1.1f, day)));
            _starMat.color = new Color(c.r, c.g, c.b, bright);
            _starBoostMat.color = new Color(c.r, c.g, c.b, bright * day);
            // Only the ghost's alpha, scaled by OccludedVisibility clamped to 0..1, determines how
            // much of the star shows through terrain.
            float occluded = Mathf.Clamp01(FylgjaPlugin.OccludedVisibility.Value);
            _starGhostMat.color = new Color(c.r, c.g, c.b, bright * occluded);
        }

        private static float _daylight = 1f;

        // Eases toward fully lit (1) vs fully dark (0) and reuses the last reading if
        // EnvMan is unavailable
        private static float Daylight()
        {
            EnvMan env = EnvMan.instance;
            Light sun = env != null ? env.m_dirLight : null;
            if (sun == null)
            {
                return _daylight;
            }
            // Reference: the brightest day intensity among the environments, looked up once.
            if (_daylightRef <= 0f && env.m_environments != null)
            {
                for (int i = 0; i < env.m_environments.Count; i++)
                {
                    _daylightRef = Mathf.Max(_daylightRef, env.m_environments[i].m_lightIntensityDay);
                }
            }
            // If no environment reports a positive day intensity, the reference stays 0 and the
            // lookup repeats on the next call.
            if (_daylightRef <= 0f)
            {
                return _daylight;
            }
            // The sun intensity as a fraction of the reference maps 0.35 to 0 and 0.85 to 1, so a
            // fraction of 0.6 gives 0.5. The reading then moves at most 0.5 per second, so a full
            // swing takes 2 s.
            float target = Mathf.Clamp01((sun.intensity / _daylightRef - 0.35f) / 0.5f);
            _daylight = Mathf.MoveTowards(_daylight, target, Time.unscaledDeltaTime * 0.5f);
            return _daylight;
        }

        private float GroundY(float flatDist)
        {
            float fallback = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position.y : _baseY;
            float gy;
            if (flatDist < GroundLoadedRange && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(_lastTarget, out gy))
            {
                fallback = gy;
            }
            if (!_baseKnown)
            {
                _baseY = fallback;
                _baseKnown = true;
            }
            // The player's height stands in when the pin is out of range or the ground query
            // fails. SmoothDamp over about 0.4 s hides the jump when the source switches.
            _baseY = Mathf.SmoothDamp(_baseY, fallback, ref _baseVel, 0.4f);
            return _baseY;
        }

        private static void Place(Transform solid, Transform ghost, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            solid.position = pos;
            solid.rotation = rot;
            solid.localScale = scale;
            ghost.position = pos;
            ghost.rotation = rot;
            ghost.localScale = scale;
        }

        // from the game's own day cycle
        private static float EnvDayFraction()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
        }

        private bool Build()
        {
            // UI/Default exposes unity_GUIZTestMode, which MakeMaterial sets to choose per
            // material whether depth is tested.
            Shader shader = Shader.Find("UI/Default");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                FylgjaPlugin.Log.LogWarning("No usable unlit shader found, sky beacon disabled.");
                return false;
            }
            _root = new GameObject("Fylgja_SkyBeacon");
            Object.DontDestroyOnLoad(_root);
            Texture2D streak = MakeThreadTexture();
            Texture2D diamond = MakeStarTexture();
            // Ghosts use queue Overlay − 1 with ZTest Always, solid copies use Overlay, and boosts
            // use Overlay + 1; all but the ghosts are depth-tested. Where the star is visible, all
            // three stack; behind terrain, only the ghost shows.
            _starGhostMat = MakeMaterial(shader, diamond, CompareFunction.Always, (int)RenderQueue.Overlay - 1);
            _starBoostMat = MakeMaterial(shader, diamond, CompareFunction.LessEqual, (int)RenderQueue.Overlay + 1);
            _starBoost = MakeQuad("StarBoost", _starBoostMat);
            _threadMat = MakeMaterial(shader, streak, CompareFunction.LessEqual, (int)RenderQueue.Overlay);
            _starMat = MakeMaterial(shader, diamond, CompareFunction.LessEqual, (int)RenderQueue.Overlay);
            _starGhost = MakeQuad("StarGhost", _starGhostMat);
            _thread = MakeQuad("Thread", _threadMat);
            _star = MakeQuad("Star", _starMat);
            // rune icon set beside the star, same material pattern as the star
            // so an occluded rune can stay visible, not just the diamond
            Texture2D runeTex = RuneTextures.Get(_slot);
            _iconBoostMat = MakeMaterial(shader, runeTex, CompareFunction.LessEqual, (int)RenderQueue.Overlay + 1);
            _iconBoost = MakeQuad("RuneBoost", _iconBoostMat);
            _iconGhostMat = MakeMaterial(shader, runeTex, CompareFunction.Always, (int)RenderQueue.Overlay - 1);
            _iconMat = MakeMaterial(shader, runeTex, CompareFunction.LessEqual, (int)RenderQueue.Overlay);
            _iconGhost = MakeQuad("RuneGhost", _iconGhostMat);
            _icon = MakeQuad("Rune", _iconMat);
            return true;
        }

        private Material MakeMaterial(Shader shader, Texture2D tex, CompareFunction zTest, int queue)
        {
            Material mat = new Material(shader);
            mat.mainTexture = tex;
            mat.SetInt("unity_GUIZTestMode", (int)zTest);
            mat.renderQueue = queue;
            return mat;
        }

        private Transform MakeQuad(string name, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = UnitQuad();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        // Lazy and cached so the mesh is built only once.
        private static Mesh _quad;

        internal static Mesh UnitQuad()
        {
            if (_quad != null)
            {
                return _quad;
            }
            _quad = new Mesh();
            // A 1×1 quad centred on the origin in the XY plane. It is wound so its front faces a
            // camera looking along +Z, which matches billboards given the camera's rotation.
            _quad.vertices = new Vector3[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            _quad.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            _quad.colors = new Color[] { Color.white, Color.white, Color.white, Color.white };
            _quad.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
            // Oversized bounds stop the renderer's bounds test from culling the rescaled quads.
            _quad.bounds = new Bounds(Vector3.zero, new Vector3(1000f, 1000f, 1000f));
            return _quad;
        }

        // Colour is multiplied in via the material, so one texture serves every pin.
        private static Texture2D MakeThreadTexture()
        {
            Texture2D tex = NewTexture(32, 256);
            for (int y = 0; y < 256; y++)
            {
                float u = y / 255f;
                // u runs from 0 at the bottom row to 1 at the top. The streak ramps in over the
                // lowest 35% and keeps brightening upward: 0.58 at u = 0.35 and 1 at the top.
                float streak = Mathf.SmoothStep(0f, 1f, u / 0.35f) * (0.35f + 0.65f * u);
                for (int x = 0; x < 32; x++)
                {
                    float d = x / 31f * 2f - 1f;
                    float core = Mathf.Exp(-d * d * 12f);
                    float halo = Mathf.Exp(-d * d * 3.5f) * 0.3f;
                    float a = Mathf.Clamp01((core + halo) * streak);
                    float whiteness = core * 0.6f;
                    // Colour shifts from white in the core to (1, 0.85, 0.6) where the core has
                    // faded, so the material colour tints a warm-edged texture.
                    tex.SetPixel(x, y, new Color(1f, 1f - 0.15f * (1f - whiteness), 1f - 0.4f * (1f - whiteness), a));
                }
            }
            tex.Apply();
            return tex;
        }

        private static Texture2D MakeStarTexture()
        {
            Texture2D tex = NewTexture(128, 128);
            for (int y = 0; y < 128; y++)
            {
                float v = y / 127f * 2f - 1f;
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f * 2f - 1f;
                    float r2 = u * u + v * v;
                    float core = Mathf.Exp(-r2 * 70f);
                    float halo = Mathf.Exp(-Mathf.Sqrt(r2) * 5f) * 0.45f;
                    float au = Mathf.Abs(u);
                    float av = Mathf.Abs(v);
                    // Each spike falls off slowly along one axis (3.5) and sharply across it (38),
                    // giving a four-pointed cross.
                    float spike = (Mathf.Exp(-au * 3.5f) * Mathf.Exp(-av * 38f)
                        + Mathf.Exp(-av * 3.5f) * Mathf.Exp(-au * 38f)) * 0.9f;
                    // The 1 − r² factor forces alpha to 0 on and outside the inscribed circle,
                    // keeping the corners empty. At the centre, core 1, halo 0.45 and spikes 1.8
                    // clamp to 1.
                    float indoor = Mathf.Clamp01(1f - r2);
                    float a = Mathf.Clamp01((core + halo + spike) * indoor);
                    float whiteness = Mathf.Clamp01(core * 1.2f);
                    tex.SetPixel(x, y, new Color(1f, 1f - 0.15f * (1f - whiteness), 1f - 0.4f * (1f - whiteness), a));
                }
            }
            tex.Apply();
            return tex;
        }

        private static Texture2D NewTexture(int w, int h)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            return tex;
        }
    }
}
