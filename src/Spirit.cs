/*
 * Draws a glowing orb with trailing embers and a point light that hovers ahead of the camera,
 * leaning toward the horizontal bearing of a map pin. Render is called every frame with the
 * current pin or null. It fades the spirit in or out, builds its objects on the first visible
 * frame, and moves, tints and pulses them. _lastTarget keeps the last pin so a fade-out stays
 * aimed where it was heading. Ignite restarts a brief size and light pop. Destroy frees the object
 * tree, both materials and the generated texture, and the next visible Render rebuilds them.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fylgja
{
    internal class Spirit
    {
        /// <summary>
        /// Half-width of the head quad at scale 1, because localScale is size * 2; pulse, ignition
        /// and the configured scale multiply it.
        /// </summary>
        private const float BaseSize = 0.3f;
        /// <summary>
        /// Rate of _fade per second, so a full fade in or out takes 1 / 1.6 = 0.625 s; Render also
        /// reuses it as the angular speed of the pull toward the pin.
        /// </summary>
        private const float FadeSpeed = 1.6f;
        private const float EmberSpeed = 1.5f;      // m/s the embers drift along the pin direction.
        /// <summary>
        /// Embers per second at full alpha; UpdateEmbers scales it by alpha, so a faded spirit
        /// stops emitting.
        /// </summary>
        private const float EmberRate = 22f;

        private GameObject _root;
        private Transform _head;
        private Material _headMat;
        private Light _light;
        private ParticleSystem _embers;
        private Material _emberMat;

        private Vector3 _pos;
        /// <summary>
        /// SmoothDamp velocity state for _pos; it is zeroed on every snap.
        /// </summary>
        private Vector3 _vel;
        private Vector3 _dir = Vector3.forward;     // direction to the pin, kept current.
        private Color _color = Color.white;
        /// <summary>
        /// While true, the next visible frame places the spirit at the player instead of sliding it
        /// from its old spot.
        /// </summary>
        private bool _snap = true;
        /// <summary>
        /// Visibility from 0 to 1, eased toward 1 while wanted and toward 0 otherwise.
        /// </summary>
        private float _fade;

        private Vector3 _lastTarget;
        /// <summary>
        /// Stays false until a pin is first passed in, and nothing is drawn before then.
        /// </summary>
        private bool _hasLast;

        /// <summary>
        /// Starting far in the past makes ignition read as already finished (pop factor 1) until
        /// Ignite is called.
        /// </summary>
        private float _ignitionStart = -100f;

        public void Ignite()
        {
            // Render measures the 1.1 s ignition ramp from this time.
            _ignitionStart = Time.time;
            _snap = true;
        }

        public void Destroy()
        {
            // Only acts while built, and nulling _root lets a later visible Render build
            // everything again.
            if (_root != null)
            {
                Object.Destroy(_root);
                // the orb texture and the materials live outside the object tree
                Object.Destroy(_headMat.mainTexture);
                Object.Destroy(_headMat);
                Object.Destroy(_emberMat);
            }
            _root = null;
        }

        // ---------- per frame ----------

        // target is null when no pin is acted on this frame. _lastTarget keeps the last one,
        // so the spirit fades out where it was heading.
        public void Render(Camera cam, Minimap.PinData target, Color color)
        {
            // A pin alone is not enough: the config switch must be on and the minimap closed.
            bool wanted = target != null && FylgjaPlugin.SpiritEnabled.Value && !Minimap.IsOpen();
            if (target != null)
            {
                _lastTarget = target.m_pos;
                _hasLast = true;
            }

            float dt = Time.deltaTime;
            _fade = Mathf.MoveTowards(_fade, wanted ? 1f : 0f, dt * FadeSpeed);

            // A fully faded spirit, or one that has never had a pin, is hidden and skips all
            // further work.
            if (_fade <= 0.001f || !_hasLast)
            {
                if (_root != null && _root.activeSelf)
                    _root.SetActive(false);
                _snap = true;    // next time there is one, it appears rather than slides over.
                return;
            }
            // Build creates nothing when it fails, so _root stays null and the build is retried
            // next frame.
            if (_root == null && !Build())
                return;
            if (!_root.activeSelf)
                _root.SetActive(true);

            Transform camT = cam.transform;
            Vector3 camFwd = camT.forward;

            // Level projection of where it is looking. Yaw is taken on that same projection as the
            // angle to the pin, so aiming at the pin is 0 whether the head is level or tilted.
            Vector3 flatFwd = new Vector3(camFwd.x, 0f, camFwd.z);
            // When looking straight up or down, forward has no level part, so the level part of
            // the camera's up vector stands in.
            if (flatFwd.sqrMagnitude < 0.0001f)
                flatFwd = new Vector3(camT.up.x, 0f, camT.up.z);
            flatFwd.Normalize();

            // Bearing to the pin.
            Vector3 toPin = new Vector3(_lastTarget.x - camT.position.x, 0f, _lastTarget.z - camT.position.z);
            float toDist = toPin.magnitude;
            // Standing on the pin leaves no bearing, so the view direction is used and the yaw
            // becomes 0.
            Vector3 toDir = toDist > 0.01f ? toPin / toDist : flatFwd;

            float desiredYaw = Vector3.SignedAngle(flatFwd, toDir, Vector3.up);
            float halfV = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
            // Converts the vertical half-FOV to the horizontal one. Example: 60° FOV at 16:9 gives
            // tan(30°) * 1.778 = 1.026, atan gives about 45.7°, and the yaw limit is about 32.9°.
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * cam.aspect) * Mathf.Rad2Deg;
            float yawLimit = halfH * 0.72f;
            float cYaw = Mathf.Clamp(desiredYaw, -yawLimit, yawLimit);
            Vector3 rest = Quaternion.AngleAxis(cYaw, Vector3.up) * flatFwd;

            // Vertical offset follows the view pitch, clamped to +/-15 degrees.
            float restPitch = Mathf.Asin(Mathf.Clamp(camFwd.y, -1f, 1f));
            restPitch = Mathf.Clamp(restPitch, -15f * Mathf.Deg2Rad, 15f * Mathf.Deg2Rad);

            float playerDist = (Player.m_localPlayer != null)
                ? Vector3.Distance(camT.position, Player.m_localPlayer.transform.position + Vector3.up * 1.5f)
                : 0f;
            // Distance to a point 1.5 m above the player plus the configured distance, so the orb
            // sits beyond the player; with no player only the configured distance is used.
            float restDist = playerDist + FylgjaPlugin.SpiritDistance.Value;

            Vector3 restPos = camT.position
                            + (rest * Mathf.Cos(restPitch) + Vector3.up * Mathf.Sin(restPitch)) * restDist
                            - Vector3.up * 0.2f;

            // It pulls toward the marker.
            float t = Time.time;
            // Pushes the rest point 0.05 to 0.35 m toward the pin, oscillating over time.
            restPos += toDir * (0.2f + 0.15f * Mathf.Sin(t * FadeSpeed));
            restPos += Vector3.up * (Mathf.Sin(t * 1.9f) * 0.07f);   // slow settling bob

            // A wall between you and it just shortens the tether.
            Vector3 restToCam = restPos - camT.position;
            // Pulls the rest point in to 0.25 m before the first hit on Mask layers, but never
            // closer than 0.8 m to the camera.
            if (Physics.Linecast(camT.position, restPos, out RaycastHit hit, Mask))
                restPos = camT.position + restToCam.normalized * Mathf.Max(0.8f, hit.distance - 0.25f);

            // A snap starts the spirit 1.4 m above the player with zero velocity, and adopts the
            // current direction and color at once.
            if (_snap)
            {
                _pos = Player.m_localPlayer != null
                    ? Player.m_localPlayer.transform.position + Vector3.up * 1.4f
                    : restPos;
                _vel = Vector3.zero;
                _dir = toDir;
                _color = color;
                _snap = false;
            }

            // Smoothing time 0.25 s and speed capped at 40 m/s.
            _pos = Vector3.SmoothDamp(_pos, restPos, ref _vel, 0.25f, 40f, dt);
            // Frame-rate independent easing: at 60 fps each frame covers 1 - e^(-5/60), about 8%
            // of the remaining turn.
            _dir = Vector3.Slerp(_dir, toDir, 1f - Mathf.Exp(-dt * 5f));
            _color = Color.Lerp(_color, color, 1f - Mathf.Exp(-dt * 4f));

            float ignition = Mathf.Clamp01((t - _ignitionStart) / 1.1f);
            // The pop decays quadratically from 2.2 at ignition to 1 after 1.1 s; halfway (0.55 s)
            // it is 1 + 1.2 * 0.25 = 1.3.
            float ignitionPop = 1f + 1.2f * (1f - ignition) * (1f - ignition);

            float night = (EnvMan.instance != null) ? EnvMan.instance.GetDayFraction() : 0.5f;
            // Equals 1 at day fraction 0 or 1 and 0 at 0.5, which is also the value used without
            // EnvMan.
            float dayFade = 0.5f + 0.5f * Mathf.Cos(night * Mathf.PI * 2f);
            // Dims as the pin moves away from the view direction.
            float inView = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8f, 50f, Mathf.Abs(desiredYaw)));

            // The lowest result at full fade is 0.8 * 0.7 = 0.56, so the spirit never dims below
            // that from day fraction or bearing alone.
            float alpha = _fade * Mathf.Lerp(0.8f, 1f, dayFade) * Mathf.Lerp(0.7f, 1f, inView);

            // Flicker around 0.9.
            float pulse = 0.9f + 0.07f * Mathf.Sin(t * 11f) + 0.05f * Mathf.Sin(t * 17.3f + 1.3f);
            float size = BaseSize * FylgjaPlugin.SpiritScale.Value * pulse * ignitionPop;

            // The head is half-way to white, so it reads brighter than the tinted embers and
            // light.
            Color head = Color.Lerp(_color, Color.white, 0.5f);

            _head.position = _pos;
            _head.rotation = camT.rotation;      // the quad always faces you square-on; no edge-on fade.
            _head.localScale = new Vector3(size * 2f, size * 2f, 1f);
            _headMat.color = new Color(head.r, head.g, head.b, alpha);

            UpdateEmbers(_pos, _dir, _color, alpha);

            _light.transform.position = _pos;
            _light.color = _color;
            _light.intensity = 0.55f * alpha * ignitionPop;
        }

        private void UpdateEmbers(Vector3 pos, Vector3 dir, Color color, float alpha)
        {
            // BuildEmbers leaves the y velocity at zero, so only x and z are set here. The color
            // alpha here is multiplied by the lifetime gradient's alpha.
            _embers.transform.position = pos;

            var main = _embers.main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(color.r, color.g, color.b, alpha));

            var v = _embers.velocityOverLifetime;
            v.x = new ParticleSystem.MinMaxCurve(dir.x * EmberSpeed);
            v.z = new ParticleSystem.MinMaxCurve(dir.z * EmberSpeed);

            var emission = _embers.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(EmberRate * alpha);
        }

        /// <summary>
        /// -1 marks the mask as not computed yet, and the getter then resolves the layer names
        /// once.
        /// </summary>
        private static int _mask = -1;
        private static int Mask
        {
            get
            {
                if (_mask == -1)
                    _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
                return _mask;
            }
        }

        // ---------- construction ----------

        private bool Build()
        {
            // UI/Default is tried first and Sprites/Default is the fallback; with neither, no
            // objects are created.
            Shader shader = Shader.Find("UI/Default");
            if (shader == null)
                shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                FylgjaPlugin.Log.LogWarning("No usable unlit shader found, spirit disabled.");
                return false;
            }

            _root = new GameObject("Fylgja_Spirit");
            // The root survives scene loads, so only Destroy removes it.
            Object.DontDestroyOnLoad(_root);

            Texture2D orb = MakeOrbTexture();

            // The ember queue is one below the head, so embers are drawn first and the head draws
            // over them.
            _headMat = NewMaterial(shader, orb, 4002);
            _emberMat = NewMaterial(shader, orb, 4001);

            GameObject flame = new GameObject("Flame");
            flame.transform.SetParent(_root.transform, false);
            flame.AddComponent<MeshFilter>().sharedMesh = SkyBeacon.UnitQuad();
            MeshRenderer fr = flame.AddComponent<MeshRenderer>();
            fr.sharedMaterial = _headMat;
            fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fr.receiveShadows = false;
            _head = flame.transform;

            BuildEmbers();

            GameObject lg = new GameObject("Light");
            lg.transform.SetParent(_root.transform, false);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 6f;
            _light.shadows = LightShadows.None;

            return true;
        }

        private void BuildEmbers()
        {
            GameObject go = new GameObject("Embers");
            go.transform.SetParent(_root.transform, false);
            _embers = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the modules are configured; Play at the end starts it.
            _embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _embers.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;   // trails from wherever it is drawn.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.7f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);          // velocity comes from the module, along the pin.
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            // At 22 per second and lifetimes up to 2.6 s, about 57 embers live at once, which
            // stays under this cap.
            main.maxParticles = 80;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.015f);   // the faintest rise.

            var emission = _embers.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(EmberRate);

            var shape = _embers.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;

            var vel = _embers.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // No lateral scatter; UpdateEmbers sets the drift along the pin each frame.
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);

            var noise = _embers.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.35f);
            noise.frequency = 0.7f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.4f);

            var col = _embers.colorOverLifetime;
            col.enabled = true;
            // White; alpha fades in by 18% of the life and out to zero at the end.
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var size = _embers.sizeOverLifetime;
            size.enabled = true;
            // Each ember shrinks from 0.9 to 0.15 of its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(1f, 0.15f)));

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = _emberMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _embers.Play();
        }

        private static Material NewMaterial(Shader shader, Texture2D tex, int queue)
        {
            Material m = new Material(shader);
            m.mainTexture = tex;
            // UI/Default reads its depth test from this property; LessEqual lets world geometry
            // hide the orb and embers.
            m.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            m.renderQueue = queue;
            return m;
        }

        // Gaussian core plus a muted exponential band, faded to nothing at the rim.
        private static Texture2D MakeOrbTexture()
        {
            const int n = 64;
            // Mipmaps together with trilinear filtering keep the orb soft when it is drawn small.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;

            for (int y = 0; y < n; y++)
            {
                // Maps pixel centres onto -1..1; for example, y = 0 gives -0.984 and y = 63 gives
                // 0.984.
                float v = (y + 0.5f) / n * 2f - 1f;
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f;   // -1..1 across the quad
                    float r2 = u * u + v * v;

                    float core = Mathf.Exp(-r2 * 38f);                 // ~10 px core
                    float band = Mathf.Exp(-Mathf.Sqrt(r2) * 4.2f)     // muted band out
                               * 0.55f;
                    float inner = Mathf.Clamp01(1f - r2);               // fades to nothing at the rim

                    // At the centre the core and band sum to 1.55 and are clamped to 1. At the rim
                    // and in the corners, where r2 >= 1, inner is 0, so alpha is 0.
                    float a = Mathf.Clamp01((core + band) * inner);
                    // The texture is pure white so the material color alone sets the tint.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));          // white; tinted per pin.
                }
            }
            t.Apply();
            return t;
        }
    }
}
