/*
 * Builds one C-RAM gun from the parts in CramAsset and then drives it each frame. Create loads the
 * shared model if needed and then builds a hierarchy under Root: the floor, a yaw ring, a pitch
 * cradle inside the ring, and a muzzle carrying the flash quads, the sight camera point and a 3D
 * audio source. Each Frame slews Yaw and Pitch toward AimYaw and AimPitch at capped rates and
 * writes them to the transforms through Apply. While Firing is set, a shot clock releases rounds
 * at RoundsPerSecond. Destroy removes the hierarchy, and after that Frame does nothing.
 */
using MelonLoader;
using UnityEngine;

namespace Cram
{
    // One C-RAM: the gun and its floor, at a known place, with a way to point
    // at things and shoot. Each round is a ray cast from the muzzle along the
    // barrel, drawn as a tracer.
    internal class Cram
    {
        /// <summary>
        /// Replay instances get no collider in Build; otherwise the kind only appears in the root
        /// object's name.
        /// </summary>
        internal enum Kind { Local, Remote, Replay }

        /// <summary>Who is aiming this one (255 = nobody).</summary>
        internal byte Operator = 255;

        /// <summary>
        /// These are pitch limits in degrees; Frame clamps AimPitch to them, and Pitch follows it.
        /// </summary>
        internal const float MinPitch = -5f;
        internal const float MaxPitch = 85f;
        /// <summary>
        /// The slew rates are in degrees per second, so at dt 0.02 yaw moves at most 3.2° and pitch
        /// at most 2.2°.
        /// </summary>
        internal const float YawSpeed = 160f;
        internal const float PitchSpeed = 110f;
        /// <summary>
        /// One round every 1/30 ≈ 0.0333 s while firing.
        /// </summary>
        internal const float RoundsPerSecond = 30f;
        /// <summary>
        /// Used here only to size the front muzzle-flash quad.
        /// </summary>
        internal const float SpotRadius = 1.1f;
        // Where the operator stands, behind the mount.
        internal static readonly Vector3 OperatorSpot = new(0f, 0f, -2.3f);

        internal Kind Type;
        internal byte Owner;     // who it belongs to
        internal byte Id;        // which one of that peer's (0..255)
        internal GameObject Root;
        internal Vector3 Pos;    // where it stands
        internal float BaseYaw;  // which way the base faces
        /// <summary>
        /// AimYaw is the target yaw in world degrees, and Yaw is the eased value actually shown.
        /// </summary>
        internal float AimYaw;   // where to point, absolute
        internal float AimPitch;
        internal float Yaw;      // where the mount actually points
        internal float Pitch;
        internal bool Firing;
        /// <summary>
        /// Frame adds dt to it each call, and nothing in this class resets it.
        /// </summary>
        internal float SinceHeard;

        /// <summary>
        /// _turret is the YawRing transform and _gun is the PitchCradle inside it.
        /// </summary>
        Transform _turret, _gun, _muzzle;
        AudioSource _audio;
        GameObject _ring;
        Material _ringMat;
        /// <summary>
        /// _shotClock holds time owed to the next round; _flash is the seconds of flash left, and
        /// it goes negative when idle.
        /// </summary>
        float _shotClock, _flash;
        GameObject _flashGo;
        Transform _flashSideA, _flashSideB, _flashFront;
        Material _sideMat1, _sideMat2;
        MeshRenderer _sideA, _sideB;
        internal Transform CameraMount;   // gun sight view point
        /// <summary>
        /// When set, Frame keeps the flash hidden so it does not cover the sight view.
        /// </summary>
        internal bool CameraView;
        internal int RoundsFired;

        /// <summary>
        /// Packs owner and id into one int in 0..65535, for example owner 2, id 5 gives 517.
        /// </summary>
        internal int Key => Owner * 256 + Id;
        internal Transform T => Root != null ? Root.transform : null;

        /// <summary>World point for a point local to the base.</summary>
        internal Vector3 World(Vector3 local) => Pos + Quaternion.Euler(0f, BaseYaw, 0f) * local;

        /// <summary>Where the gun currently ejects rounds.</summary>
        internal Vector3 MuzzlePos => _muzzle != null ? _muzzle.position : Pos + Vector3.up * 2.4f;

        /// <summary>
        /// Uses the current eased angles, not the aim, and pitch is negated so that positive Pitch
        /// raises the barrel; yaw 90 and pitch 0 point along +X.
        /// </summary>
        internal Vector3 AimDir => Quaternion.Euler(-Pitch, Yaw, 0f) * Vector3.forward;

        internal static Cram Create(Kind kind, byte owner, byte id, Vector3 pos, float yaw)
        {
            // Parts must be filled before Build reads it.
            CramAsset.EnsureLoaded();
            // Yaw starts at the base yaw, so a new gun faces straight ahead with nothing to slew.
            var c = new Cram { Type = kind, Owner = owner, Id = id, Pos = pos,
                               BaseYaw = yaw, Yaw = yaw, AimYaw = yaw };
            c.Build();
            return c;
        }

        private void Build()
        {
            Root = new GameObject($"Cram_{Type}_{Owner}_{Id}");
            Root.transform.SetPositionAndRotation(Pos, Quaternion.Euler(0f, BaseYaw, 0f));

            var floor = CramAsset.Parts["Floor"];
            var turret = CramAsset.Parts["Turret"];
            var gun = CramAsset.Parts["Gun"];

            Show(floor, Root.transform, Vector3.zero);

            // YawRing turns the whole carriage; the PitchCradle inside it
            // tilts the gun.
            _turret = new GameObject("YawRing").transform;
            _turret.SetParent(Root.transform, false);
            // The pivot sits at the turret part's origin, so the yaw rotation turns about that
            // point.
            _turret.localPosition = turret.Origin;
            Show(turret, _turret, Vector3.zero);

            _gun = new GameObject("PitchCradle").transform;
            _gun.SetParent(_turret, false);
            // The cradle is a child of the ring, which already sits at turret.Origin, so only the
            // difference is applied; turret (0,1,0) and gun (0,2,0.3) give (0,1,0.3).
            _gun.localPosition = gun.Origin - turret.Origin;
            Show(gun, _gun, Vector3.zero);

            _muzzle = new GameObject("Muzzle").transform;
            _muzzle.SetParent(_gun, false);
            // Muzzle is measured in gun-mesh space, so this point follows both yaw and pitch.
            _muzzle.localPosition = CramAsset.Muzzle;

            // A box around the floor; replays get none.
            if (Type != Kind.Replay)
            {
                // The collider covers only the floor mesh bounds in root space and does not turn
                // with the turret.
                var b = floor.Mesh.bounds;
                var bc = Root.AddComponent<BoxCollider>();
                bc.center = b.center;
                bc.size = b.size;
            }

            // A glowing disc marking where the operator stands.
            _ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the disc cannot stop the rounds' raycasts.
            Object.Destroy(_ring.GetComponent<Collider>());
            _ring.name = "OperatorSpot";
            _ring.transform.SetParent(Root.transform, false);
            // It is lifted slightly above the floor; scaling the unit-diameter, 2-high cylinder
            // gives a disc 2.2 wide and 0.02 thick.
            _ring.transform.localPosition = OperatorSpot + Vector3.up * 0.02f;
            _ring.transform.localScale = new Vector3(2.2f, 0.01f, 2.2f);
            // Frame recolours this material each frame.
            _ringMat = Glow(new Color(0.2f, 1f, 0.35f, 0.45f));
            var rm = _ring.GetComponent<MeshRenderer>();
            rm.sharedMaterial = _ringMat;
            rm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            _flashGo = new GameObject("MuzzleFlash");
            _flashGo.transform.SetParent(_muzzle, false);
            _sideMat1 = CramAsset.FxMaterial("fx_flash_side1.png", 3110);
            _sideMat2 = CramAsset.FxMaterial("fx_flash_side2.png", 3110);
            // Turning -90° about Y lays the quad's 1.5-long X side along the barrel, and the 0.75
            // offset makes it start at the muzzle.
            _flashSideA = FlashQuad("Side", Quaternion.Euler(0f, -90f, 0f), new Vector3(0f, 0f, 0.75f),
                                    new Vector3(1.5f, 0.75f, 1f), _sideMat1, out _sideA);
            // The same quad is rolled 90° about the barrel, so the two side quads form a cross.
            _flashSideB = FlashQuad("Side2", Quaternion.AngleAxis(90f, Vector3.forward) * Quaternion.Euler(0f, -90f, 0f),
                                    new Vector3(0f, 0f, 0.75f), new Vector3(1.5f, 0.75f, 1f), _sideMat1, out _sideB);
            _flashFront = FlashQuad("Front", Quaternion.identity, new Vector3(0f, 0f, 0.05f),
                                    new Vector3(SpotRadius, SpotRadius, 1f),
                                    CramAsset.FxMaterial("fx_flash_front.png", 3111), out _);
            // The flash starts hidden; Frame shows it only while _flash is positive.
            _flashGo.SetActive(false);

            CameraMount = new GameObject("GunCamera").transform;
            CameraMount.SetParent(_gun, false);
            // The camera point is parented to the cradle, slightly above and behind the muzzle, so
            // the view follows both yaw and pitch.
            CameraMount.localPosition = CramAsset.Muzzle + new Vector3(0f, 0.2f, -0.55f);

            // The source is fully 3D and has no doppler, and it sits on the muzzle so the sound
            // comes from the barrel.
            _audio = _muzzle.gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 1f;
            _audio.minDistance = 8f;
            _audio.maxDistance = 700f;
            _audio.dopplerLevel = 0f;
            _audio.playOnAwake = false;

            // The rings' starting rotation is made to match Yaw and Pitch.
            Apply();
        }

        private Transform FlashQuad(string name, Quaternion rot, Vector3 pos, Vector3 scale,
                                    Material mat, out MeshRenderer r)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(_flashGo.transform, false);
            go.transform.localRotation = rot;
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        private static void Show(CramAsset.Part part, Transform parent, Vector3 at)
        {
            var go = new GameObject(part.Name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = part.Mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = part.Materials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// The Shader.Find chain takes the first shader that exists, and the colour is set on
        /// whichever of _Color or _BaseColor the shader has.
        /// </summary>
        internal static Material Glow(Color c)
        {
            var m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default")
                                 ?? Shader.Find("Universal Render Pipeline/Unlit")) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 3050 };
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            return m;
        }

        /// <summary>Per-frame: ease toward the aim point and fire while held.</summary>
        internal void Frame(float dt, float volume, bool operatedHere)
        {
            // Root is null after Destroy.
            if (Root == null) return;
            SinceHeard += dt;

            AimPitch = Mathf.Clamp(AimPitch, MinPitch, MaxPitch);
            // MoveTowardsAngle goes the short way around, so Yaw 350 toward AimYaw 10 passes
            // through 0.
            Yaw = Mathf.MoveTowardsAngle(Yaw, AimYaw, YawSpeed * dt);
            Pitch = Mathf.MoveTowards(Pitch, AimPitch, PitchSpeed * dt);
            Apply();

            // The ring counts as manned if this client operates the gun or any operator is
            // assigned.
            var mine = operatedHere || Operator != 255;
            // When manned the ring is a steady orange; otherwise it is green with alpha pulsing
            // 0.1 to 0.5, about every 2.1 s.
            var c = mine ? new Color(1f, 0.55f, 0.1f, 0.45f)
                         : new Color(0.2f, 1f, 0.35f, 0.3f + 0.2f * Mathf.Sin(Time.time * 3f));
            if (_ringMat.HasProperty("_Color")) _ringMat.SetColor("_Color", c);

            _flash -= dt;
            if (Firing)
            {
                _shotClock += dt;
                float interval = 1f / RoundsPerSecond;
                // At most 4 rounds per frame, and any remainder carries over; dt 0.2 from a full
                // interval gives 4 rounds and about 0.1 s owed.
                for (int guard = 0; _shotClock >= interval && guard < 4; guard++)
                {
                    _shotClock -= interval;
                    Shoot(operatedHere, volume);
                }
            }
            else
            {
                // Priming a full interval makes the first firing frame shoot at once.
                _shotClock = 1f / RoundsPerSecond;
            }

            bool wantFlash = _flash > 0f && !CameraView;
            if (_flashGo.activeSelf != wantFlash) _flashGo.SetActive(wantFlash);
        }

        private void Apply()
        {
            // Root already carries BaseYaw, so the ring gets only the offset from it.
            _turret.localRotation = Quaternion.Euler(0f, Yaw - BaseYaw, 0f);
            _gun.localRotation = Quaternion.Euler(-Pitch, 0f, 0f);
        }

        private void Shoot(bool mine, float volume)
        {
            // The round scatters up to ±0.35° about the muzzle's actual forward direction, not
            // AimDir.
            var dir = Quaternion.Euler(Random.Range(-0.35f, 0.35f), Random.Range(-0.35f, 0.35f), 0f)
                      * _muzzle.forward;        // a little spread
            var origin = _muzzle.position;

            float dist = 1800f;
            if (mine)
            {
                // The returned distance sets how long the tracer is.
                dist = CramMod.Hit(this, origin, dir);
            }
            else
            {
                // Another player's round: do not damage anything, but still
                // stop the streak at whatever it hits.
                if (Physics.Raycast(origin, dir, out var hit, dist, -5, QueryTriggerInteraction.Ignore))
                    dist = hit.distance;
            }

            // The tracer is drawn for both local and remote rounds.
            Tracers.Fire(origin, dir, dist);

            // Muzzle flash.
            _flash = 0.035f;
            RoundsFired++;
            var sideMat = Random.value < 0.5f ? _sideMat1 : _sideMat2;
            _sideA.sharedMaterial = sideMat;
            _sideB.sharedMaterial = sideMat;
            _flashGo.transform.localScale = Vector3.one * Random.Range(0.8f, 1.25f);
            _flashGo.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));

            // A volume of 0 skips the sound; the pitch is randomised per round.
            if (volume > 0f && _audio != null)
            {
                _audio.pitch = Random.Range(1.5f, 1.7f);
                _audio.PlayOneShot(AC130.PlaneAudio.Gun(), volume * 0.6f);
            }
        }

        internal void Destroy()
        {
            if (Root != null) Object.Destroy(Root);
            // Clearing Root makes Frame return early and T return null.
            Root = null;
        }
    }
}
