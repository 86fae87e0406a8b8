using System;
using BoneLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cram
{
    // One deployed C-RAM. The same object is built three ways: by the local player,
    // for a remote player, or from a replay. A ring on the mat marks where the
    // operator stands.
    internal class Cram
    {
        // Ground mount geometry: the operator stands here, facing it.
        internal static readonly Vector3 OperatorSpot = new(0f, 0f, -2.3f);
        /// <summary>
        /// Pitch limits in degrees; Frame clamps AimPitch into this range each tick, so a remote or
        /// replayed aim outside it still stops at the stop.
        /// </summary>
        internal const float MinPitch = -5f;
        internal const float MaxPitch = 85f;
        /// <summary>
        /// Slew rates in degrees per second. At 160 a 180 degree turn takes about 1.1 s; at 110
        /// going from -5 to 85 takes about 0.8 s.
        /// </summary>
        internal const float YawSpeed = 160f;
        internal const float PitchSpeed = 110f;
        // Rate of fire. One turret in the real thing puts down about 4,500 of these a
        // minute, but the whole point of the mod is that you can see them.
        internal const float RoundsPerSecond = 30f;
        // How close you have to be, horizontally, to get on and man the thing. It's
        // about the width of the gun, not a generic "use" radius.
        internal const float SpotRadius = 1.1f;

        internal enum Kind { Local, Remote, Replay }
        internal Kind Type;
        internal byte Owner;
        internal byte Id;
        /// <summary>
        /// Unique across players as long as Id stays a byte: owner 2, id 5 gives 517, and no two
        /// (owner, id) pairs collide.
        /// </summary>
        internal int Key => Owner * 256 + Id;

        internal GameObject Root;
        internal Vector3 Pos;
        internal float BaseYaw;            // hull heading, fixed

        // Turret state.
        internal float AimYaw, AimPitch;   // where it's trying to point
        /// <summary>
        /// Yaw is world heading, not relative to the hull; Apply subtracts BaseYaw because the
        /// turret is a child of the rotated root.
        /// </summary>
        internal float Yaw, Pitch;         // where it is now
        internal bool Firing;
        internal bool Driven;              // the local player is on the ring
        internal float SinceHeard;

        Transform _turret, _gun, _muzzle;
        AudioSource _audio;
        GameObject _ring;
        Material _ringMat;
        float _shotClock, _flash;
        GameObject _flashGo;
        Transform _flashSideA, _flashSideB, _flashFront, _glow;
        Light _light;
        static Material _glowMat;
        Material _sideMat1, _sideMat2;
        MeshRenderer _sideA, _sideB;
        // Where the gun camera sits, only meaningful while Driven.
        internal Transform CameraMount;
        internal bool CameraView;
        internal int RoundsFired;

        internal Transform T => Root != null ? Root.transform : null;

        internal Vector3 World(Vector3 local) => Pos + Quaternion.Euler(0, BaseYaw, 0) * local;

        internal Vector3 MuzzlePos => _muzzle != null ? _muzzle.position : Pos + Vector3.up * 2.4f;

        internal Vector3 AimDir => Quaternion.Euler(-Pitch, Yaw, 0) * Vector3.forward;

        /// <summary>
        /// 255 means nobody is on the gun; Frame treats any other value as operated and shows the
        /// amber ring.
        /// </summary>
        internal byte Operator = 255;
        internal static Cram Create(Kind kind, byte owner, byte id, Vector3 pos, float yaw)
        {
            // Must run before Build, which indexes Parts by name and reads CramAsset.Muzzle, which
            // only becomes final once the gun mesh is loaded.
            CramAsset.EnsureLoaded();
            var c = new Cram
            {
                Type = kind, Owner = owner, Id = id, Pos = pos,
                BaseYaw = yaw, Yaw = yaw, AimYaw = yaw,
            };
            c.Build();
            return c;
        }

        void Build()
        {
            // Kind, owner and id go into the name so several mounts in one scene stay
            // distinguishable in the hierarchy.
            Root = new GameObject($"Cram_{Type}_{Owner}_{Id}");
            Root.transform.SetPositionAndRotation(Pos, Quaternion.Euler(0, BaseYaw, 0));

            var floor = CramAsset.Parts["Floor"];
            var turret = CramAsset.Parts["Turret"];
            var gun = CramAsset.Parts["Gun"];

            Show(floor, Root.transform, Vector3.zero);

            _turret = new GameObject("YawRing").transform;
            _turret.SetParent(Root.transform, false);
            _turret.localPosition = turret.Origin;
            Show(turret, _turret, Vector3.zero);

            _gun = new GameObject("PitchCradle").transform;
            _gun.SetParent(_turret, false);
            // The cradle is a child of the turret, so its offset is the gun origin minus the
            // turret origin. Using gun.Origin alone would count the turret offset twice.
            _gun.localPosition = gun.Origin - turret.Origin;   // trunnions sit on the upper carriage
            Show(gun, _gun, Vector3.zero);

            _muzzle = new GameObject("Muzzle").transform;
            _muzzle.SetParent(_gun, false);
            _muzzle.localPosition = CramAsset.Muzzle;

            // Collider around the floor mount, so you can't walk through it. The
            // replay doesn't need one.
            if (Type != Kind.Replay)
            {
                // Mesh bounds are in mesh space and the floor is shown at the root's origin, so
                // the box can use them unchanged.
                Bounds b = floor.Mesh.bounds;
                var box = Root.AddComponent<BoxCollider>();
                box.center = b.center;
                box.size = b.size;
            }

            // Green ring around the operating spot.
            _ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The primitive's collider would otherwise block the operator standing on the ring.
            UnityEngine.Object.Destroy(_ring.GetComponent<Collider>());
            _ring.name = "OperatorSpot";
            _ring.transform.SetParent(Root.transform, false);
            // Lifted 2 cm so the disc doesn't z-fight with the floor mesh.
            _ring.transform.localPosition = OperatorSpot + Vector3.up * 0.02f;
            // Unity's cylinder is 1 unit across, so twice SpotRadius gives the ring that radius.
            // Height 0.01 makes it a flat disc.
            _ring.transform.localScale = new Vector3(SpotRadius * 2f, 0.01f, SpotRadius * 2f);
            _ringMat = Glow(new Color(0.2f, 1f, 0.35f, 0.45f));
            var rr = _ring.GetComponent<MeshRenderer>();
            rr.sharedMaterial = _ringMat;
            rr.shadowCastingMode = ShadowCastingMode.Off;

            // Muzzle flash. Three quads; the side texture is picked again every shot.
            _flashGo = new GameObject("MuzzleFlash");
            _flashGo.transform.SetParent(_muzzle, false);
            _sideMat1 = CramAsset.FxMaterial("fx_flash_side1.png", 3110);
            _sideMat2 = CramAsset.FxMaterial("fx_flash_side2.png", 3110);
            _flashSideA = FlashQuad("Side", Quaternion.Euler(0, -90, 0), new Vector3(0, 0, 1.15f),
                new Vector3(2.3f, 1.15f, 1f), _sideMat1, out _sideA);
            // Same quad rolled 90 degrees about the barrel axis, so the two side quads cross and
            // the flash reads from any side angle.
            _flashSideB = FlashQuad("Side2", Quaternion.AngleAxis(90, Vector3.forward) * Quaternion.Euler(0, -90, 0),
                new Vector3(0, 0, 1.15f), new Vector3(2.3f, 1.15f, 1f), _sideMat1, out _sideB);
            // Queue 3111 draws the front just after the sides at 3110, and the glow goes last at
            // 3112.
            _flashFront = FlashQuad("Front", Quaternion.identity, new Vector3(0, 0, 0.05f), new Vector3(1.5f, 1.5f, 1), CramAsset.FxMaterial("fx_flash_front.png", 3111), out _);

            _glow = GameObject.CreatePrimitive(PrimitiveType.Quad).transform;
            UnityEngine.Object.Destroy(_glow.GetComponent<Collider>());
            _glow.name = "Glow";
            _glow.SetParent(_muzzle, false);
            _glow.localPosition = new Vector3(0, 0, 0.35f);
            _glow.localScale = Vector3.one * 2.6f;
            var gr = _glow.GetComponent<MeshRenderer>();
            gr.sharedMaterial = GlowMat();
            gr.shadowCastingMode = ShadowCastingMode.Off;
            _glow.gameObject.SetActive(false);

            _light = _muzzle.gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            // Warm orange at the muzzle, the thing that reads as "that's shooting" in
            // the dark. Range stays short on purpose: it's a flash, not the gun on fire.
            _light.color = new Color(1f, 0.62f, 0.28f);
            _light.range = 16f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            _light.enabled = false;
            _flashGo.SetActive(false);

            // Where the player's camera mounts when they're on this gun.
            CameraMount = new GameObject("GunCamera").transform;
            CameraMount.SetParent(_gun, false);
            CameraMount.localPosition = CramAsset.Muzzle + new Vector3(0f, 0.2f, -0.55f);

            _audio = _muzzle.gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 1;
            _audio.minDistance = 8f;
            _audio.maxDistance = 700f;
            _audio.dopplerLevel = 0f;
            _audio.playOnAwake = false;

            // Sets the starting turret and cradle pose before the first Frame. Yaw equals BaseYaw
            // here, so the turret starts facing the hull heading.
            Apply();
        }

        Transform FlashQuad(string name, Quaternion rot, Vector3 pos, Vector3 scale, Material mat, out MeshRenderer r)
        {
            var m = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(m.GetComponent<Collider>());
            m.name = name;
            m.transform.SetParent(_flashGo.transform, false);
            m.transform.localRotation = rot;
            m.transform.localPosition = pos;
            m.transform.localScale = scale;
            r = m.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return m.transform;
        }

        static void Show(CramAsset.Part part, Transform parent, Vector3 at)
        {
            var g = new GameObject(part.Name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            g.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterials = part.Materials;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        static Material GlowMat()
        {
            // A single glow material and texture are shared by every mount and built on first use.
            if (_glowMat != null) return _glowMat;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            // Falls off from a bright orange-white core, fading to transparent at the edge.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centre mapped to -1..1, so r is 1 at the middle and 0 at the inscribed
                    // circle, with corners clamped to 0.
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Squaring sharpens the core. At the centre r is about 0.85, giving roughly
                    // (255, 221, 158, 216); at the edge it is fully transparent.
                    r = r * r * 0.85f;
                    px[y * 64 + x] = new Color32(255, (byte)(170 + 60 * r), (byte)(90 + 80 * r), (byte)(r * 255));
                }
            tex.SetPixels32(px);
            // The second argument makes the pixels non-readable and frees the CPU copy; SetPixels
            // on this texture would fail after this.
            tex.Apply(false, true);
            _glowMat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default")) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 3112 };
            if (_glowMat.HasProperty("_MainTex")) _glowMat.SetTexture("_MainTex", tex);
            return _glowMat;
        }

        internal static Material Glow(Color c)
        {
            // Each call makes a new material, because the ring's colour is changed per mount every
            // frame.
            var m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"))
            { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 3050 };
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            return m;
        }

        // One tick of a live mount. Catch-up shots after a stall are capped at four
        // per frame.
        internal void Frame(float dt, float volume, bool operatedHere)
        {
            if (Root == null) return;
            SinceHeard += dt;
            // Clamped here rather than where AimPitch is set, so every source of aim (local,
            // network, replay) goes through the same limit.
            AimPitch = Mathf.Clamp(AimPitch, MinPitch, MaxPitch);
            // MoveTowardsAngle takes the short way around 360 degrees; Pitch uses plain
            // MoveTowards because it never wraps.
            Yaw = Mathf.MoveTowardsAngle(Yaw, AimYaw, YawSpeed * dt);
            Pitch = Mathf.MoveTowards(Pitch, AimPitch, PitchSpeed * dt);
            Apply();

            Color ring = operatedHere || Operator != 255
                ? new Color(1f, 0.55f, 0.1f, 0.45f)    // operated: amber
                : new Color(0.2f, 1f, 0.35f, 0.3f + 0.2f * Mathf.Sin(Time.time * 3f));
            if (_ringMat.HasProperty("_Color")) _ringMat.SetColor("_Color", ring);

            _flash -= dt;
            if (Firing)
            {
                _shotClock += dt;
                float interval = 1f / RoundsPerSecond;
                int n = 0;
                // n++ < 4 caps catch-up at four shots per frame. Any leftover stays in _shotClock
                // and is fired on later frames, four at a time.
                while (_shotClock >= interval && n++ < 4)
                {
                    _shotClock -= interval;
                    Shoot(operatedHere, volume);
                }
            }
            else _shotClock = 1f / RoundsPerSecond;   // don't bank a burst for next time

            // Flash and glow are hidden in camera view, where they sit right in front of the gun
            // camera. The light still follows Firing.
            bool lit = _flash > 0f && !CameraView;
            if (_flashGo.activeSelf != lit) _flashGo.SetActive(lit);
            bool glow = Firing && !CameraView;
            if (_glow.gameObject.activeSelf != glow) _glow.gameObject.SetActive(glow);
            if (_light.enabled != Firing) _light.enabled = Firing;
            if (Firing)
            {
                _light.intensity = UnityEngine.Random.Range(2.5f, 4.5f);
                Transform head = Player.Head;
                if (glow && head != null)
                {
                    // Billboards the glow toward the player's head, the only viewer that matters
                    // locally.
                    _glow.rotation = Quaternion.LookRotation(_glow.position - head.position);
                    _glow.localScale = Vector3.one * UnityEngine.Random.Range(2.2f, 3f);
                }
            }
        }

        void Apply()
        {
            _turret.localRotation = Quaternion.Euler(0, Yaw - BaseYaw, 0);
            _gun.localRotation = Quaternion.Euler(-Pitch, 0, 0);
        }

        void Shoot(bool mine, float volume)
        {
            // Cone: +-0.35 degrees on each axis.
            Vector3 dir = Quaternion.Euler(
                UnityEngine.Random.Range(-0.35f, 0.35f),
                UnityEngine.Random.Range(-0.35f, 0.35f), 0) * _muzzle.forward;
            Vector3 from = _muzzle.position;
            float dist = CramMod.Range;
            if (mine)
            {
                // Only the operator's own client resolves hits; CramMod.Hit returns how far the
                // tracer travels.
                dist = CramMod.Hit(this, from, dir);
            }
            else
            {
                // Another player's gun: only stop the tracer at what it hits.
                if (UnityEngine.Physics.Raycast(from, dir, out var h, dist, ~4,
                    QueryTriggerInteraction.Ignore))
                    dist = h.distance;
            }
            Tracers.Fire(from, dir, dist);

            // About one shot interval (0.033 s), so at 30 rounds per second the flash stays nearly
            // continuous while firing.
            _flash = 0.035f;
            RoundsFired++;
            Material s = UnityEngine.Random.value < 0.5f ? _sideMat1 : _sideMat2;
            _sideA.sharedMaterial = s;
            _sideB.sharedMaterial = s;
            _flashGo.transform.localScale = new Vector3(UnityEngine.Random.Range(0.85f, 1.2f),
                UnityEngine.Random.Range(0.85f, 1.2f), UnityEngine.Random.Range(0.8f, 1.35f));
            _flashGo.transform.localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f));

            if (volume > 0 && _audio != null)
            {
                _audio.pitch = UnityEngine.Random.Range(1.5f, 1.7f);
                _audio.PlayOneShot(AC130.PlaneAudio.Gun(), volume * 0.6f);
            }
        }

        internal void Destroy()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root);
            // Cleared so Frame's Root check turns any later ticks into no-ops.
            Root = null;
        }
    }
}
