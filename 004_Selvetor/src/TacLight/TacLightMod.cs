/*
 * Mounts a drawn tactical light, a laser or both under guns, keeps one mount point for each kind
 * of gun, and redraws every mount each frame. OnInitializeMelon loads the settings and saved mount
 * points, and OnLateInitializeMelon builds the menu. OnUpdate runs the placing tool and then Tick,
 * which gives each held gun whose kind has a saved spot a Unit, handles the pickup and grip
 * switching, and updates every live Unit. A Unit hangs the model under the gun and draws a spot
 * where the beam lands, camera-facing dust motes in the cone, and a laser strip with a dot, all
 * from materials and meshes that Art builds once. Static dictionaries keyed by instance ID and by
 * kind key connect guns to their units and spots, and Save writes the settings back whenever one
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Selvetor;
namespace TacLight;

/// <summary>
/// A tac light under a gun barrel, and maybe a laser.
///
/// The gun's own parts are never touched: the unit hangs under the barrel, the light is
/// a spot drawn where the beam lands with dust along its cone, and the laser is drawn
/// from its emitter to whatever it hits.
/// </summary>
public class TacLightMod : SelvetorModule
{
    /// <summary>
    /// Stored as its int value in Mode. Light draws the lit lens, spot and dust, Laser draws only
    /// the laser, and Both draws everything.
    /// </summary>
    public enum Kind
    {
        Light = 0,
        Laser = 1,
        Both  = 2,
    }

    public override string          Name => "Tactical Light";

    // Where the unit sits on each kind of gun, kept by the gun's barcode.
    private static readonly Dictionary<string, (Vector3 At, Vector3 Up)> _spots = new();
    /// <summary>
    /// Set in OnInitializeMelon; OnUpdate's warnings go through it.
    /// </summary>
    internal static MelonLogger.Instance Log = null!;

    private static MelonPreferences_Category _prefs = null!;
    private static MelonPreferences_Entry<bool>  On                = null!;
    private static MelonPreferences_Entry<bool>  Green             = null!;
    /// <summary>
    /// Kept as an int, and both the menu and Tick clamp it to 0..2 before the cast. A negative
    /// value acts as Light and anything above 2 acts as Both.
    /// </summary>
    private static MelonPreferences_Entry<int>   Mode              = null!;
    private static MelonPreferences_Entry<float> Brightness        = null!;
    private static MelonPreferences_Entry<float> Beam              = null!;
    /// <summary>
    /// Every mount point in one string: records joined by ';', each one
    /// key|At.x|At.y|At.z|Up.x|Up.y|Up.z in the invariant culture, which is the layout Save writes
    /// and OnInitializeMelon reads.
    /// </summary>
    private static MelonPreferences_Entry<string> Spots            = null!;

    public override void OnInitializeMelon()
    {
        Log     = LoggerInstance;
        _prefs  = MelonPreferences.CreateCategory("SelvetorTacLight");
        On            = _prefs.CreateEntry("On",          true,  "Lights and lasers on");
        Mode          = _prefs.CreateEntry("Mode",        (int)Kind.Both, "0 light, 1 laser, 2 both");
        Brightness    = _prefs.CreateEntry("Brightness",  1f,    "How bright the light is");
        Green         = _prefs.CreateEntry("GreenLaser",  false, "A green laser instead of red");
        Beam          = _prefs.CreateEntry("Beam",        32f,   "How wide the light's beam is, in degrees");
        Spots         = _prefs.CreateEntry("Spots",       "",    "Where the unit sits on each kind of gun");

        // An empty value splits into a single empty record with one field, which is skipped, so a
        // fresh install starts with no spots.
        foreach (string spot in Spots.Value.Split(';'))
        {
            string[] p = spot.Split('|');
            // Parsing sits in a local function, so it runs only for records that pass the
            // seven-field check. The invariant culture matches Save, so the locale's decimal
            // separator cannot change the numbers.
            float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
            // Records with any other field count are dropped. A later record with the same key
            // replaces an earlier one.
            if (p.Length == 7)
                _spots[p[0]] = (new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6)));
        }
    }

    /// <summary>
    /// Each control writes its preference and calls Save at once, so a change persists without a
    /// separate save step.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        Page page = Selvetor.IxvaVel.Menu.CreatePage("Tactical Light", new Color(1f, 0.92f, 0.6f), 0, true);
        page.CreateFunction("Place On Held Gun (Pointer)", Color.cyan, MenuSafe.AfterClose(Placer.Start));
        // Besides this toggle, Tick switches On on when a gun with a unit is picked up and flips
        // it when the grip is squeezed beside the light.
        page.CreateBool    ("On (or grab the light)", Color.white,  On.Value,
                            v => { On.Value = v; Save(); });
        page.CreateEnum    ("Mode",   Color.white, (Kind)Math.Clamp(Mode.Value, 0, 2),
                            v => { Mode.Value = Convert.ToInt32(v); Save(); });
        // Tint recolours the shared laser materials, so every live unit changes at once. Before
        // any unit exists Tint does nothing, and the Unit constructor applies the colour later.
        page.CreateBool    ("Green Laser", Color.green, Green.Value,
                            v => { Green.Value = v; Save(); Art.Tint(v); });
        // The menu steps by 0.25 between 0.25 and 4. Tick still floors the value at 0.1.
        page.CreateFloat   ("Brightness", Color.white,  Brightness.Value, 0.25f, 0.25f, 4f,
                            v => { Brightness.Value = v; Save(); });
        // The menu steps by 4 degrees between 10 and 70. Tick clamps to the wider 5..80, so
        // hand-edited values in that range still work.
        page.CreateFloat   ("Beam Width", Color.white,  Beam.Value, 4f, 10f, 70f,
                            v => { Beam.Value = v; Save(); });
        // Removes the spot for the held gun's whole kind, not only for that gun.
        page.CreateFunction("Remove From Held Gun's Kind", Color.yellow, RemoveHeld);
    }

    /// <summary>
    /// Any exception from the notifier is swallowed, so a failed popup does not interrupt the menu
    /// or placing code that called it.
    /// </summary>
    internal static void Notify(string text)
    {
        try
        {
            BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
            {
                Title = "Tactical Light", Message = text, PopupLength = 3f, ShowTitleOnPopup = true,
            });
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the whole Spots string from the dictionary, then saves the entire category, which
    /// also stores On, Mode and the other values set just before the call.
    /// </summary>
    private static void Save()
    {
        // Key has already replaced '|' and ';' with '_', so each record splits back into exactly
        // seven fields on load.
        Spots.Value = string.Join(";", _spots.Select(s => $"{s.Key}|" +
            $"{s.Value.At.x.ToString(CultureInfo.InvariantCulture)}|{s.Value.At.y.ToString(CultureInfo.InvariantCulture)}|{s.Value.At.z.ToString(CultureInfo.InvariantCulture)}|" +
            $"{s.Value.Up.x.ToString(CultureInfo.InvariantCulture)}|{s.Value.Up.y.ToString(CultureInfo.InvariantCulture)}|{s.Value.Up.z.ToString(CultureInfo.InvariantCulture)}"));
        _prefs.SaveToFile(false);
    }

    /// <summary>
    /// The placer and the lights run in separate try blocks, so an exception in one still lets the
    /// other run this frame.
    /// </summary>
    public override void OnUpdate()
    {
        try
        {
            Placer.Tick();
        }
        catch (Exception ex)
        {
            // A failure while placing ends the placing session instead of repeating the same
            // exception every frame.
            Placer.Stop();
            Log.Warning($"Placing stopped: {ex.Message}");
        }

        try
        {
            // Errors here are only logged and nothing is reset, so Tick runs again on the next
            // frame.
            Tick();
        }
        catch (Exception ex)
        {
            Log.Warning($"Tactical light: {ex.Message}");
        }
    }

    /// <summary>
    /// Live units keyed by the gun's instance ID. A unit stays here while its gun exists, held or
    /// not, and Tick removes it once Alive turns false.
    /// </summary>
    private static readonly Dictionary<int, Unit>  _units = new();
    /// <summary>
    /// Caches the key worked out for each gun instance, so the component search and name cleanup
    /// run once per gun.
    /// </summary>
    private static readonly Dictionary<int, string> _keys = new();
    /// <summary>
    /// Last frame's grip state for the left (0) and right (1) hand, so only the frame the grip goes
    /// down counts.
    /// </summary>
    private static readonly bool[] _gripHeld = new bool[2];
    /// <summary>
    /// Instance ID of the gun each hand held last frame, with 0 for an empty hand, so a pickup can
    /// be told apart from continued holding.
    /// </summary>
    private static readonly int[]  _holding = new int[2];
    // How bright the scene most likely is, 1 in full day and near 0 at night, from the
    // grade Quest Day Night paints the scene with.
    private static float   _mapLight = 1f;

    /// <summary>
    /// Goes from the hand's attached object up to its InteractableHost, then looks down for a Gun,
    /// falling back to a Gun above the attached object. Returns null for a null or empty hand, or
    /// when there is no host.
    /// </summary>
    internal static Gun? Held(Hand? hand)
    {
        GameObject? go = hand != null ? hand.m_CurrentAttachedGO : null;
        InteractableHost? host = go != null ? go.GetComponentInParent<InteractableHost>() : null;
        if (host == null) return null;
        // go is non-null here because host can only be non-null when go was.
        return host.GetComponentInChildren<Gun>() ?? go!.GetComponentInParent<Gun>();
    }

    // Where a gun's parts hang: its host when it has one, otherwise the gun itself.
    internal static Transform Root(Gun gun) =>
        gun.host != null ? gun.host.transform : gun.transform;

    // --- which gun the unit belongs to -----------------------------------------------

    internal static string Key(Gun gun)
    {
        int id = gun.GetInstanceID();
        if (_keys.TryGetValue(id, out string? key)) return key;
        try
        {
            // The spawnable crate's barcode is preferred because every spawned copy of one gun
            // shares it. An exception on the way leaves key null, so the name fallback below is
            // used.
            Poolee pool           = gun.GetComponentInParent<Poolee>();
            SpawnableCrate? crate = pool != null ? pool.SpawnableCrate : null;
            if (crate != null && crate.Barcode != null && !string.IsNullOrEmpty(crate.Barcode.ID))
                key = crate.Barcode.ID;
        }
        catch { }
        // Example: "Pistol(Clone) [3]" is cut at " [" to "Pistol(Clone)", then loses "(Clone)",
        // giving "Pistol", so clones of one object share a key.
        if (key == null)
        {
            string name = gun.name;
            // The cut only happens when " [" comes after the first character, so a name that
            // starts with it stays whole.
            int cut = name.IndexOf(" [", StringComparison.Ordinal);
            if (cut > 0) name = name.Substring(0, cut);
            key = name.Replace("(Clone)", "").Trim();
        }

        // Keeps the key from breaking the Spots format, where '|' separates fields and ';'
        // separates records.
        key = key.Replace('|', '_').Replace(';', '_');
        _keys[id] = key;
        return key;
    }

    /// <summary>
    /// Stores the mount point for the gun's kind and drops this gun's unit, because a Unit keeps
    /// its offset read-only. Tick's next look builds a fresh unit at the new point.
    /// </summary>
    internal static void Place(Gun gun, Vector3 at, Vector3 up)
    {
        _spots[Key(gun)] = (at, up);
        Save();
        if (_units.TryGetValue(gun.GetInstanceID(), out Unit? unit))
            unit.Destroy();
        _units.Remove(gun.GetInstanceID());
        Notify("Placed. Grab the light with your free hand to switch it off and on");
    }

    /// <summary>
    /// Checks the right hand's gun first, then the left's. It deletes that kind's spot and destroys
    /// every live unit, since _units does not record which kind each unit belongs to. Tick rebuilds
    /// units for kinds that still have a spot when those guns are next held.
    /// </summary>
    private static void RemoveHeld()
    {
        Gun? gun = Held(Player.RightHand) ?? Held(Player.LeftHand);
        if (gun == null) { Notify("Hold the gun first"); return; }
        if (!_spots.Remove(Key(gun))) { Notify("This kind of gun has no light on it"); return; }
        Save();
        foreach (Unit live in _units.Values) live.Destroy();
        _units.Clear();
        Notify("Removed from this kind of gun");
    }

    // --- finding the units ------------------------------------------------------------

    private static float _nextLook;
    private static float _nextCam;
    /// <summary>
    /// Next time MapLight reads the grade; between reads it returns the cached _mapLight.
    /// </summary>
    private static float _nextGrade;
    /// <summary>
    /// Set after the first reflection lookup, so the search runs once per session even when it
    /// finds nothing.
    /// </summary>
    private static bool  _gradeLooked;
    /// <summary>
    /// The static grade field and the R, G and B fields of its type. All four must be found before
    /// the grade is read.
    /// </summary>
    private static FieldInfo? _gradeField, _gradeR, _gradeG, _gradeB;

    /// <summary>
    /// Each frame: a quarter-second pass attaches units to held guns and drops dead ones, then each
    /// hand's pickup and grip is checked, then the far depth and map light are refreshed and every
    /// unit is updated with the same settings and view.
    /// </summary>
    private static void Tick()
    {
        // Unscaled time keeps these timers running at a real-time rate even when the game's time
        // scale changes or is 0.
        float now = Time.unscaledTime;
        if (now >= _nextLook)
        {
            _nextLook = now + 0.25f;   // held guns change on grab, not every frame

            // A gun that already has a unit, or whose kind has no saved spot, is skipped, so each
            // gun gets at most one unit.
            foreach (Hand? hand in new[] { Player.LeftHand, Player.RightHand })
            {
                Gun? gun = Held(hand);
                if (gun == null || _units.ContainsKey(gun.GetInstanceID())) continue;
                if (!_spots.TryGetValue(Key(gun), out var spot)) continue;
                _units[gun.GetInstanceID()] = new Unit(gun, spot.At, spot.Up);
            }
            // The dead IDs are copied into a list first, because a dictionary cannot be changed
            // while it is being enumerated.
            foreach (int id in _units.Where(u => !u.Value.Alive).Select(u => u.Key).ToList())
            {
                _units[id].Destroy();
                _units.Remove(id);
            }
        }

        // Picking up a gun that carries a unit switches the light back on.
        for (int n = 0; n < 2; n++)
        {
            // Index 0 is the left hand and 1 the right, matching the XR node below and the slots
            // in _holding and _gripHeld.
            Hand? hand = n == 0 ? Player.LeftHand : Player.RightHand;
            Gun?  gun  = Held(hand);
            int   id   = gun != null ? gun.GetInstanceID() : 0;
            // Counts only a change to a gun that has a unit, and only while the light is off.
            // Keeping the same gun in hand never turns the light back on after the grip has
            // switched it off.
            if (id != _holding[n] && id != 0 && _units.ContainsKey(id) && !On.Value)
            {
                On.Value = true;
                Save();
            }
            _holding[n] = id;

            // Squeezing the grip with the hand at the light switches it off and on.
            bool grip = false;
            try
            {
                // The grip is read straight from the XR device. An invalid device or any exception
                // leaves grip false, so nothing toggles.
                InputDevice device = InputDevices.GetDeviceAtXRNode(n == 0 ? XRNode.LeftHand : XRNode.RightHand);
                if (device.isValid) device.TryGetFeatureValue(CommonUsages.gripButton, out grip);
            }
            catch { }
            // True only on the frame the grip goes from released to held, so holding it down does
            // not keep toggling.
            bool pressed = grip && !_gripHeld[n];
            _gripHeld[n] = grip;

            if (pressed && hand != null)
            {
                Vector3 at = hand.transform.position;
                foreach (Unit unit in _units.Values)
                {
                    // The hand must be within 0.09 m of a unit's Center, compared as squared
                    // lengths. The first match toggles the shared On value and the loop stops, so
                    // one squeeze toggles once even with several units nearby.
                    if (!unit.Alive || (unit.Center - at).sqrMagnitude > 0.09f * 0.09f) continue;
                    On.Value = !On.Value;
                    Save();
                    break;
                }
            }
        }

        // Without a head there is no eye to draw against, so the units keep last frame's drawing.
        Transform? head = Player.Head;
        if (head == null) return;
        Vector3 eye     = head.position;
        Vector3 camRight = head.right;
        Vector3 camUp    = head.up;
        Kind kind        = (Kind)Math.Clamp(Mode.Value, 0, 2);

        // With no units, the camera and grade reads below are skipped as well.
        if (_units.Count == 0) return;

        if (Time.unscaledTime >= _nextCam)
        {
            _nextCam = Time.unscaledTime + 2f;
            Camera? cam = head.GetComponent<Camera>();
            if (cam == null) cam = Camera.main;
            // Read every two seconds: 60% of the far plane, clamped to 20..600. A 1000 m far plane
            // gives 600, a 50 m one gives 30, and no camera gives 100.
            Art.FarDepth = cam != null ? Math.Clamp(cam.farClipPlane * 0.6f, 20f, 600f) : 100f;
        }

        float scene      = MapLight();
        // Every unit draws this frame with the same On, mode, clamped brightness and beam, map
        // light and head basis.
        foreach (Unit unit in _units.Values)
            unit.Update(On.Value, kind, Math.Max(Brightness.Value, 0.1f),
                Math.Clamp(Beam.Value, 5f, 80f), scene, eye, camRight, camUp);
    }

    // How bright the map is, read from the grade Quest Day Night paints the scene with
    // and looked at four times a second; 1 when that mod is not installed.
    private static float MapLight()
    {
        // Between reads the cached value comes back, so the reflection runs at most four times a
        // second.
        if (Time.unscaledTime < _nextGrade) return _mapLight;
        _nextGrade = Time.unscaledTime + 0.25f;
        try
        {
            if (!_gradeLooked)
            {
                _gradeLooked = true;
                // Finds a loaded melon by that name and its Sky type. Any step that finds nothing
                // leaves a null, which the check below catches.
                Type? sky = MelonBase.RegisteredMelons.FirstOrDefault(m => m.Info.Name == "Quest Day Night")
                    ?.MelonAssembly?.Assembly?.GetType("QuestDayNight.Sky");
                // The field is private and static, so it is read with a null target. Its type must
                // have public R, G and B fields.
                _gradeField = sky?.GetField("_grade", BindingFlags.Static | BindingFlags.NonPublic);
                Type? pixelType = _gradeField?.FieldType;
                _gradeR = pixelType?.GetField("R"); _gradeG = pixelType?.GetField("G"); _gradeB = pixelType?.GetField("B");
            }
            if (_gradeField == null || _gradeR == null || _gradeG == null || _gradeB == null)
                return _mapLight = 1f;   // no cycle installed: leave every light exactly as it was
            // Each channel is unboxed as a float. If that throws, the catch clears _gradeField,
            // and every later read returns 1 without trying again.
            object pixel   = _gradeField.GetValue(null)!;
            float r        = (float)_gradeR.GetValue(pixel)!;
            float g        = (float)_gradeG.GetValue(pixel)!;
            float b        = (float)_gradeB.GetValue(pixel)!;
            // Weighted luminance of the grade. For example, (0.2, 0.2, 0.3) gives 0.06 + 0.118 +
            // 0.033 = 0.211.
            _mapLight      = r * 0.3f + g * 0.59f + b * 0.11f;
        }
        catch { _gradeField = null; _mapLight = 1f; }
        return _mapLight;
    }

    // --- one unit ---------------------------------------------------------------------

    private sealed class Unit
    {
        // How many dust motes a beam carries.
        private const int Motes = 90;
        /// <summary>
        /// Four world-space corners per mote, rewritten by Dust every frame.
        /// </summary>
        private readonly Vector3[] _dv = new Vector3[Motes * 4];
        /// <summary>
        /// The laser's 18 vertices: 0-3 the core strip, 4-9 the soft strip, 10-13 the dot and 14-17
        /// its halo, matching the triangle lists in Art.LaserMesh.
        /// </summary>
        private readonly Vector3[] _lv = new Vector3[4 + 14];
        private readonly Color32[] _dc = new Color32[Motes * 4];
        /// <summary>
        /// Each mote's world position, split by axis, plus a random phase so that motes drift and
        /// twinkle out of step.
        /// </summary>
        private readonly float[] _mx = new float[Motes], _my = new float[Motes], _mz = new float[Motes], _phase = new float[Motes];
        private readonly System.Random _rng = new();

        private readonly Gun      _gun;
        private readonly GameObject _root, _spotGo, _dustGo, _laserGo;
        private readonly Transform _turn, _spot;
        private readonly Vector3  _at, _up;
        private readonly Renderer _lens;
        private readonly Mesh     _dust, _laser;
        /// <summary>
        /// Whether the lens shows the lit material, so the material is swapped only when the wanted
        /// state changes.
        /// </summary>
        private bool   _lit;

        // Where the beam and the laser leave the model, in its own space.
        private static readonly Vector3 LensAt  = new(-0.017f, 0.016f, 0.1225f);
        /// <summary>
        /// Sits on the red dot that Model places at the laser port. LensAt likewise sits at the
        /// face of the torch lens.
        /// </summary>
        private static readonly Vector3 LaserAt = new(-0.018f, 0.033f, 0.104f);

        /// <summary>
        /// Unity's overloaded null check makes this false once the gun or the unit's root has been
        /// destroyed.
        /// </summary>
        internal bool    Alive  => _gun != null && _root != null;
        /// <summary>
        /// A point inside the case, which Model places at (0, 0.025, 0.05). Tick measures the
        /// hand's distance from here.
        /// </summary>
        internal Vector3 Center => _turn.TransformPoint(new Vector3(0f, 0.025f, 0.05f));

        /// <summary>
        /// Parents a root under the gun, builds the model under it, and makes three free-standing
        /// effect objects for the spot, dust and laser. The root starts at the parent's origin, and
        /// Update moves it to the mount point.
        /// </summary>
        internal Unit(Gun gun, Vector3 at, Vector3 up)
        {
            _gun = gun; _at = at; _up = up;
            // Ensure must run first, because every material and mesh used below comes from it.
            Art.Ensure();
            Art.Tint(TacLightMod.Green.Value);
            _root = new GameObject("IxvaVel_TacLight");
            _root.transform.SetParent(TacLightMod.Root(gun), false);
            _turn = _root.transform;

            Art.Model(_turn, out _lens);

            // The disc has one submesh, so Unity draws it once with each of the five light
            // materials in turn. That is how the passes in Art.Light stack.
            _spotGo = Art.Show(Art.SpotQuad, Art.LightMats);
            _spot   = _spotGo.transform;
            // UVs and triangles are fixed here; afterwards only the vertices and colours change.
            _dust   = Art.Dynamic(_dv, _dc, Art.QuadUv(Motes), Art.QuadTris(Motes));
            // The motes move through the world, so the bounds are made large enough that
            // they are never culled.
            _dust.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            // Effect objects sit at the world origin without rotation, so the world-space vertices
            // written by Dust and Laser land where they were computed.
            _dustGo = Art.Show(_dust, new[] { Art.DustMat });
            _laser  = Art.LaserMesh(_lv);
            _laserGo = Art.Show(_laser, new[] { Art.LaserMat, Art.LaserHalo });

            // A NaN z makes the along-beam value NaN in Dust, which sends every mote through the
            // respawn branch on its first frame.
            for (int i = 0; i < Motes; i++) _mz[i] = float.NaN;
        }

        /// <summary>
        /// The effect objects are not children of the gun, so they are destroyed here along with
        /// the model root.
        /// </summary>
        internal void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_spotGo != null) UnityEngine.Object.Destroy(_spotGo);
            if (_dustGo != null) UnityEngine.Object.Destroy(_dustGo);
            if (_laserGo != null) UnityEngine.Object.Destroy(_laserGo);
        }

        /// <summary>
        /// Turns the mount to the barrel, switches the lens, dust, laser and spot to match on and
        /// kind, then redraws whichever effects are shown.
        /// </summary>
        internal void Update(bool on, Kind kind, float bright, float beam, float mapLight, Vector3 eye,
                             Vector3 camRight, Vector3 camUp)
        {
            Transform gt = TacLightMod.Root(_gun);
            Vector3 barrel = _gun.firePointTransform != null
                ? _gun.firePointTransform.forward : gt.forward;

            // The unit turns with the barrel, the `up` marked on the mount kept across
            // the barrel's axis.
            Vector3 up = gt.TransformDirection(_up);
            // Removes the saved up's component along the barrel and renormalises it, so it stays
            // perpendicular. If that leaves too little to normalise, the result is zero, fails the
            // 0.5 test, and the root's own up is used.
            up = (up - barrel * Vector3.Dot(up, barrel)).normalized;
            if (up.sqrMagnitude < 0.5f) up = gt.up;
            // The mount sits at the saved offset in the root's space and looks down the barrel, so
            // the model's +z runs along the beam.
            _turn.SetPositionAndRotation(gt.TransformPoint(_at), Quaternion.LookRotation(barrel, up));

            bool wantsLight = on && kind != Kind.Laser;
            bool wantsLaser = on && kind != Kind.Light;
            if (_lit != wantsLight)
                _lens.sharedMaterial = wantsLight ? Art.LensOn : Art.LensOff;
            if (_dustGo.activeSelf != wantsLight) _dustGo.SetActive(wantsLight);
            if (_laserGo.activeSelf != wantsLaser) _laserGo.SetActive(wantsLaser);
            _lit = wantsLight;

            Vector3 lens    = _turn.TransformPoint(LensAt);

            // Spot runs only while the light is wanted. It returns false when the landing point is
            // within 5 cm of the eye, which hides the spot for that frame.
            bool wantsSpot = wantsLight && Spot(lens, barrel, up, beam, bright, mapLight, eye, camUp);
            if (_spotGo.activeSelf != wantsSpot) _spotGo.SetActive(wantsSpot);

            if (wantsLight) Dust(lens, barrel, up, beam, bright, eye, camRight, camUp);
            if (wantsLaser) Laser(_turn.TransformPoint(LaserAt), barrel, eye);
        }

        // Where the light strikes: out along the beam as far as it runs, then placed on a
        // ray from the eye through that point and sized to the beam's width there.
        private bool Spot(Vector3 lens, Vector3 forward, Vector3 up, float beam, float bright,
                          float mapLight, Vector3 eye, Vector3 camUp)
        {
            // side completes the frame with up and forward. It tilts the side rays and places
            // motes across the cone.
            Vector3 side = Vector3.Cross(up, forward);

            // Five rays, the axis and four toward the cone's edge, find how far it runs,
            // the nearer hits weighing more.
            Vector3 start = lens + forward * 0.05f;
            // The cone's radius per metre along the beam: a 32 degree beam gives tan 16° ≈ 0.287.
            float slope   = MathF.Tan(beam * 0.5f * Mathf.Deg2Rad);
            float along = 0f, weigh = 0f, first = -1f;
            for (int i = 0; i < 5; i++)
            {
                // Rays 1 to 4 lean toward up, down and the two sides by two-thirds of that slope.
                Vector3 axis = i == 0 ? forward : (forward + (i switch { 1 => up, 2 => -up, 3 => side, _ => -side }) * (slope * 0.66f)).normalized;
                // Rays reach at most 120 m, skip trigger colliders and the layers that Art.Mask
                // leaves out. A miss adds nothing.
                if (!Physics.Raycast(start, axis, out RaycastHit hit, 120f, Art.Mask, QueryTriggerInteraction.Ignore)) continue;
                // Weight 1/(0.5 + reach) favours near hits. If the axis hits at 2 m (w 0.4), one
                // edge ray at 20 m (w ≈ 0.049) and the rest miss, throw_ is (0.8 + 0.98) / 0.449 ≈
                // 3.96 m.
                float reach = hit.distance, w = 1f / (0.5f + reach);
                along += reach * w; weigh += w;
                if (i == 0) first = reach;
            }
            float throw_ = weigh > 0f ? along / weigh : 40f;
            // The spot uses the axis hit when there is one, and throw_ only when the axis missed;
            // throw_ always sets the fading below.
            float depth  = first > 0f ? first : throw_;

            Vector3 ray   = start + forward * depth - eye;
            float dist    = ray.magnitude;
            if (dist < 0.05f) return false;
            ray /= dist;

            // Widened a little past the beam's own width as seen from the eye.
            float widen   = MathF.Atan(depth * slope / dist) * 1.12f;
            // With Far, the disc is drawn far back at FarDepth and its depth test shows it only
            // where scene surfaces stand in front. Otherwise it floats at 60% of the distance to
            // the landing point, between 0.5 and 8 m.
            float spotDist = Art.Far ? Art.FarDepth : Math.Clamp(dist * 0.6f, 0.5f, 8f);
            // Doubling spotDist·tan(widen) keeps the spot's apparent angle the same whatever distance
            // it is drawn at. The disc mesh is 1 unit across, so this value is the full width. The
            // angle is capped at 1.3 rad so the tangent stays finite.
            float spotWidth = spotDist * MathF.Tan(Math.Min(widen, 1.3f)) * 2f;
            _spot.SetPositionAndRotation(eye + ray * spotDist, Quaternion.LookRotation(ray, camUp));
            // Example: depth 10 m, dist 10 m and a 32° beam give widen = atan(2.87/10) × 1.12 ≈
            // 0.313 rad, so at FarDepth 100 the disc is about 64.7 m across.
            _spot.localScale = new Vector3(spotWidth, spotWidth, 1f);

            // Stronger the darker the map, weaker when nothing was hit, and fading the
            // farther the beam runs.
            float want    = 1f + (Math.Clamp(1.6f / Math.Max(mapLight, 0.08f), 1.6f, 12f) - 1f) * bright * (weigh > 0f ? 1f : 0.4f);
            // The excess of want over 1 and the added glow are both divided by 1 + engulf². At 25
            // m that divisor is 2, so a want of 1.6 becomes 1.3; at 50 m it is 5.
            float engulf  = throw_ / 25f;
            // Art.Light sets shared materials, so the last unit updated in a frame sets the
            // strength for every spot.
            Art.Light(1f + (Math.Min(want, 16f) - 1f) / (1f + engulf * engulf), 0.03f * bright / (1f + engulf * engulf));
            return true;
        }

        // Dust motes scattered through the cone, drifting slowly and drawn as quads that
        // face the camera.
        private void Dust(Vector3 lens, Vector3 forward, Vector3 up, float beam, float bright,
                          Vector3 eye, Vector3 camRight, Vector3 camUp)
        {
            Vector3 side = Vector3.Cross(up, forward);
            float fx = forward.x, fy = forward.y, fz = forward.z;
            float sx = side.x,    sy = side.y,    sz = side.z;
            float ux = up.x,      uy = up.y,      uz = up.z;
            float lx = lens.x,    ly = lens.y,    lz = lens.z;
            float cx = eye.x,     cy = eye.y,     cz = eye.z;
            float rx = camRight.x, ry = camRight.y, rz = camRight.z;
            float vx = camUp.x,   vy = camUp.y,    vz = camUp.z;
            float slope  = MathF.Tan(beam * 0.5f * Mathf.Deg2Rad);
            // Clamped so a stalled frame moves the motes by a frame's worth rather than in
            // one jump.
            float dt  = Math.Min(Time.deltaTime, 0.05f);
            // Scaled game time drives the drift and twinkle, so they follow the game clock. The
            // step size uses the clamped frame time.
            float now = Time.time;
            for (int i = 0; i < Motes; i++)
            {
                // The offset from the lens, projected on forward, side and up, places the mote in
                // the cone's frame: a along the beam, b and c across it.
                float dx = _mx[i] - lx, dy = _my[i] - ly, dz = _mz[i] - lz;
                float a = dx * fx + dy * fy + dz * fz;     // along the light: how far it has run
                float b = dx * sx + dy * sy + dz * sz;     // across it: how far off the axis it is
                float c = dx * ux + dy * uy + dz * uz;
                // reach is the cone's radius at distance a. A mote respawns once it is outside
                // 0.2..7.5 m along the beam or further off the axis than 1.6 × reach + 0.3 m.
                float reach = a * slope;
                float across = b * b + c * c;
                // First use, or out of the cone: scattered afresh along the current one.
                if (float.IsNaN(a) || a < 0.2f || a > 7.5f || across > (reach * 1.6f + 0.3f) * (reach * 1.6f + 0.3f))
                {
                    // New motes land between 0.35 and 6.85 m along the beam. The power of 1.4
                    // crowds them toward the lens: a draw of 0.5 becomes about 0.38, so t ≈ 2.81
                    // m.
                    float t = 0.35f + 6.5f * Mathf.Pow((float)_rng.NextDouble(), 1.4f);
                    float ang = (float)_rng.NextDouble() * 6.2832f;
                    // The square root spreads motes evenly over the disc's area, out to 95% of the
                    // cone's radius. For a 32° beam at t = 2 that radius is about 0.545 m.
                    float rr = Mathf.Sqrt((float)_rng.NextDouble()) * t * slope * 0.95f;
                    float oy = Mathf.Cos(ang) * rr, oz = Mathf.Sin(ang) * rr;
                    _mx[i] = lx + fx * t + sx * oy + ux * oz;
                    _my[i] = ly + fy * t + sy * oy + uy * oz;
                    _mz[i] = lz + fz * t + sz * oy + uz * oz;
                    _phase[i] = (float)_rng.NextDouble() * 6.2832f;
                    // The frame values are reset to the new spot, so the glow below uses it
                    // without projecting again.
                    a = t; reach = t * slope; across = rr * rr;
                }
                // A slow drift, settling a little.
                _mx[i] += Mathf.Sin(now * 0.37f + _phase[i]) * 0.012f * dt;
                // The -0.004 term adds a slow fall of 4 mm per second under the sway.
                _my[i] += (Mathf.Sin(now * 0.29f + _phase[i] * 1.3f) * 0.010f - 0.004f) * dt;
                _mz[i] += Mathf.Cos(now * 0.33f + _phase[i] * 0.7f) * 0.012f * dt;

                // Brighter on the axis and near the lens, with a twinkle.
                float glow = across < reach * reach ? 1f - across / (reach * reach) : 0f;
                // Glow falls along the beam by 1 + a²/6, so a mote at 3 m has 1/2.5 of its
                // strength near the lens. The twinkle scales it by 0.1 to 1, and motes outside the
                // cone get 0.
                byte bri = (byte)(Math.Clamp(glow * bright / (1f + a * a / 6f)
                    * (0.55f + 0.45f * Mathf.Sin(now * 2.3f + _phase[i] * 3f)), 0f, 1f) * 255f);

                // Growing with distance from the eye so far motes still show.
                float px = _mx[i] - cx, py = _my[i] - cy, pz = _mz[i] - cz;
                // The half-size grows with distance from the eye: at 5 m it is 0.0025 + 0.006 =
                // 0.0085 m, a quad 1.7 cm across.
                float s  = 0.0025f + 0.0012f * Mathf.Sqrt(px * px + py * py + pz * pz);
                int v    = i * 4;
                // Corners run (-,-), (+,-), (-,+), (+,+) along the camera's right and up, the
                // order that QuadUv and QuadTris assume.
                for (int k = 0; k < 4; k++)
                {
                    float right = k is 0 or 2 ? -s : s;
                    float upS   = k < 2 ? -s : s;
                    _dv[v + k] = new Vector3(_mx[i] + rx * right + vx * upS,
                                             _my[i] + ry * right + vy * upS,
                                             _mz[i] + rz * right + vz * upS);
                    // The dust material adds these colours, so a brightness of 0 draws nothing.
                    _dc[v + k] = new Color32(bri, bri, bri, 255);
                }
            }
            // Reassigning the arrays uploads the new positions and colours. The huge bounds set in
            // the constructor mean bounds never need recalculating.
            _dust.vertices = _dv;
            _dust.colors32 = _dc;
        }

        // A thin strip from the emitter to what the laser hits, a softer one around it,
        // and a dot facing the eye where it lands.
        private void Laser(Vector3 from, Vector3 forward, Vector3 eye)
        {
            // The laser reaches at most 150 m and uses the same mask and trigger rule as the beam
            // rays. On a miss it runs the full length and gets no dot.
            bool hit = Physics.Raycast(from, forward, out RaycastHit h, 150f, Art.Mask, QueryTriggerInteraction.Ignore);
            Vector3 to = hit ? h.point : from + forward * 150f;
            // The width direction is perpendicular to both the beam and the line to the eye, so
            // the flat strip faces the viewer.
            Vector3 across = Vector3.Cross(forward, eye - from).normalized;

            // Wider toward the far end so it still reads at range.
            float eyeDist = (to - eye).magnitude;
            // Half-widths are 0.8 mm at the emitter and 0.8 mm plus 0.7 mm per metre from the eye
            // at the far end, so 7.8 mm at 10 m.
            float near = 0.0008f, far = 0.0008f + 0.0007f * eyeDist;
            _lv[0] = from - across * near; _lv[1] = from + across * near;
            _lv[2] = to - across * far; _lv[3] = to + across * far;

            // The soft strip, seven times as wide.
            float hNear = near * 7f, hFar = far * 7f;
            // Vertices 5 and 8 run down the middle, so LaserMesh can colour the soft strip dim in
            // the middle and dark at both edges.
            _lv[4] = from - across * hNear; _lv[5] = from; _lv[6] = from + across * hNear;
            _lv[7] = to - across * hFar; _lv[8] = to; _lv[9] = to + across * hFar;

            // faceView, lateral and third form a frame facing the eye for the square dot, with
            // lateral taken against world up.
            Vector3 faceView = (eye - to).normalized;
            Vector3 lateral  = Vector3.Cross(faceView, Vector3.up).normalized;
            Vector3 third    = Vector3.Cross(lateral, faceView);
            // At 10 m the dot's half-size is 0.033 m and the halo's 0.149 m. With no hit both
            // collapse to a point.
            float pad  = hit ? 0.008f + 0.0025f * eyeDist : 0f;
            // The dot, and its halo four and a half times its size.
            float half = pad * 4.5f;
            // Moved 1 cm from the hit point toward the eye, so the dot is drawn in front of the
            // surface.
            Vector3 c  = to + faceView * 0.01f;
            _lv[10] = c - lateral * pad - third * pad;
            _lv[11] = c + lateral * pad - third * pad;
            _lv[12] = c - lateral * pad + third * pad;
            _lv[13] = c + lateral * pad + third * pad;
            _lv[14] = c - lateral * half - third * half;
            _lv[15] = c + lateral * half - third * half;
            _lv[16] = c - lateral * half + third * half;
            _lv[17] = c + lateral * half + third * half;

            // Bounds are recalculated because the laser's ends move up to 150 m through the world
            // every frame.
            _laser.vertices = _lv;
            _laser.RecalculateBounds();
        }
    }

    // --- the models -------------------------------------------------------------------

    private static class Art
    {
        /// <summary>
        /// Colour property ID for the light materials. Its name depends on which shader Ensure
        /// found.
        /// </summary>
        private static int _colorId;

        /// <summary>
        /// Ensure tests Body to tell whether everything has been built. Body, the lens materials
        /// and Red are opaque, in queue 2000.
        /// </summary>
        internal static Material   Body = null!;
        internal static Material LensOn   = null!, LensOff = null!, DustMat = null!;
        internal static Material LaserMat = null!, LaserHalo = null!;
        internal static Material Red      = null!;
        /// <summary>
        /// Five spot materials: four passes that multiply the scene behind the disc, then one that
        /// adds glow.
        /// </summary>
        internal static Material[] LightMats = null!;
        internal static Mesh SpotQuad = null!;
        internal static int    Mask;
        /// <summary>
        /// True when the built-in coloured shader was found. It selects the far-back spot with the
        /// reversed depth test over the nearer transparent one.
        /// </summary>
        internal static bool    Far;
        internal static float  FarDepth = 100f;

        // The model's parts.
        private static Mesh _case = null!, _top = null!, _clamp = null!, _knob = null!, _pad = null!;
        private static Mesh _dial = null!, _lever = null!, _screw = null!, _label = null!, _band = null!;
        private static Mesh _sign = null!, _adjust = null!, _cap = null!, _port = null!, _dot = null!, _torch = null!, _lens = null!;

        /// <summary>
        /// Also recolours Red, the port dot on every model, so it matches the laser. Does nothing
        /// until Ensure has made LaserMat.
        /// </summary>
        internal static void Tint(bool green)
        {
            if (LaserMat == null) return;
            LaserMat.SetColor("_BaseColor", green
                ? new Color(0.15f, 1f, 0.2f, 1f) : new Color(1f, 0.08f, 0.06f, 1f));
            LaserHalo.SetColor("_BaseColor", green
                ? new Color(0.05f, 0.5f, 0.08f, 1f) : new Color(0.55f, 0.03f, 0.02f, 1f));
            Red.SetColor("_BaseColor", green
                ? new Color(0.1f, 0.8f, 0.15f, 1f) : new Color(0.9f, 0.05f, 0.05f, 1f));
        }

        internal static void Ensure()
        {
            // Later calls return at once, so every unit shares the same materials and meshes.
            if (Body != null) return;

            Body    = Mat(BlendMode.One, BlendMode.Zero, 2000, Texture2D.whiteTexture);
            LensOff = Mat(BlendMode.One, BlendMode.Zero, 2000, Texture2D.whiteTexture);
            LensOff.SetColor("_BaseColor", new Color(0.25f, 0.27f, 0.3f, 1f));
            LensOn  = Mat(BlendMode.One, BlendMode.Zero, 2000, Texture2D.whiteTexture);
            LensOn.SetColor("_BaseColor", new Color(1f, 0.97f, 0.88f, 1f));
            Red     = Mat(BlendMode.One, BlendMode.Zero, 2000, Texture2D.whiteTexture);
            Red.SetColor("_BaseColor", new Color(0.9f, 0.05f, 0.05f, 1f));

            // Made first because both the dust and the laser halo sample it.
            Texture2D spot = Spot();
            Shader add     = Shader.Find("Hidden/Internal-Colored");
            // The spot technique is fixed here, at first use, for the whole session.
            Far            = add != null;
            LightMats      = new Material[5];
            for (int i = 0; i < 5; i++)
            {
                // Passes 0-3 use DstColor as source and One as destination, giving scene × (1 +
                // colour). Pass 4 uses One and One, plain addition.
                BlendMode from = i == 4 ? BlendMode.One : BlendMode.DstColor;
                if (Far)
                {
                    // Added over the scene from far behind it, drawn only where something
                    // stands in front, in a queue after everything else.
                    Material dark = new Material(add!) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 4002 + i };
                    dark.SetFloat("_SrcBlend", (float)from);
                    dark.SetFloat("_DstBlend", 1f);
                    dark.SetFloat("_ZWrite", 0f);
                    dark.SetFloat("_ZTest", 5f);      // Greater: only behind what the scene drew
                    dark.SetFloat("_Cull", 0f);
                    LightMats[i] = dark;
                }
                else LightMats[i] = Mat(from, BlendMode.One, 2470 + i, Texture2D.whiteTexture);
            }
            // The built-in shader takes its tint from _Color, the URP materials from _BaseColor.
            _colorId = Shader.PropertyToID(Far ? "_Color" : "_BaseColor");
            SpotQuad = SpotDisc();
            // Starts neutral: a multiplier of 1 leaves the scene as it is, and 0 adds nothing.
            Light(1f, 0f);
            // The dust is additive at queue 3005, just before the laser at 3006 and its halo at
            // 3007.
            DustMat  = Mat(BlendMode.One, BlendMode.One, 3005, spot);
            DustMat.SetColor("_BaseColor", new Color(0.75f, 0.72f, 0.65f, 1f));

            // Additive, after the dust.
            LaserMat  = Mat(BlendMode.One, BlendMode.One, 3006, Texture2D.whiteTexture);
            LaserHalo = Mat(BlendMode.One, BlendMode.One, 3007, spot);
            // Every layer but the four the beam and the laser pass through.
            Mask = ~((1 << 2) | (1 << 8) | (1 << 23) | (1 << 24));

            var none = Array.Empty<int>();
            // Boxes take a centre and half-sizes, so the case is 6.4 cm wide, 3 cm tall and 10 cm
            // long. Model positions every part.
            _case   = Box(Vector3.zero, new Vector3(0.032f, 0.015f, 0.05f), 0.14f);
            _top    = Box(Vector3.zero, new Vector3(0.029f, 0.0165f, 0.047f), 0.17f);
            _clamp  = Box(Vector3.zero, new Vector3(0.011f, 0.004f, 0.028f), 0.09f);
            // Five profile points: a thin stem, a step out, a wider knurled side (band 2) and a
            // flat top.
            _knob   = Lathe(new[]{ 0.0015f,0f, 0.0015f,0.003f, 0.0045f,0.003f, 0.0045f,0.007f, 0f,0.007f },
                    new[]{ 0.12f, 0.10f, 0.18f, 0.15f }, new[] { 2 }, 12);
            _pad = Lathe(new[]{ 0.0125f,0f, 0.0125f,0.0015f, 0.0115f,0.0025f, 0f,0.0025f },
                    new[]{ 0.11f, 0.15f, 0.09f }, none, 28);
            _dial = Lathe(new[]{ 0.013f,0f, 0.013f,0.003f, 0.0115f,0.0035f, 0f,0.0035f },
                    new[]{ 0.13f, 0.17f, 0.11f }, new[] { 0 }, 24);
            _lever  = Box(Vector3.zero, new Vector3(0.0025f, 0.004f, 0.009f), 0.13f);
            _screw  = Box(Vector3.zero, new Vector3(0.0018f, 0.0012f, 0.0018f), 0.12f, 0.25f, 0.85f);
            _label  = Box(Vector3.zero, new Vector3(0.012f, 0.0004f, 0.016f), 0.6f, 0.6f, 0.58f);
            _band   = Box(Vector3.zero, new Vector3(0.012f, 0.0005f, 0.0032f), 0.85f, 0.1f, 0.07f);
            _sign   = Box(Vector3.zero, new Vector3(0.0042f, 0.0005f, 0.0042f), 0.95f, 0.8f, 0.1f);
            _adjust = Lathe(new[]{ 0.005f,0f, 0.005f,0.004f, 0f,0.004f }, new[]{ 0.12f, 0.15f }, new[] { 0 }, 12);
            _cap    = Lathe(new[]{ 0.0095f,0f, 0.0095f,0.011f, 0.008f,0.012f, 0f,0.012f },
                    new[]{ 0.13f, 0.18f, 0.12f }, new[] { 0 }, 18);
            _port   = Lathe(new[]{ 0.0055f,0f, 0.0055f,0.004f, 0.004f,0.0045f, 0.004f,0.0025f },
                    new[]{ 0.12f, 0.18f, 0.06f }, none, 16);
            // At z 0.1028 the dot sits just above the port's inner floor, which is at 0.1 +
            // 0.0025, so Model places it with z 0.
            _dot    = Disc(0.0038f, 0.1028f, 12);
            // The profile already holds its z positions, from 0.08 to 0.1235, so Model places it
            // with z 0. Its last points turn inward to form a rim of inner radius 9.8 mm.
            _torch  = Lathe(new[]{ 0.0085f,0.080f, 0.0085f,0.100f, 0.0115f,0.1015f, 0.0115f,0.121f,
                                   0.0118f,0.1225f, 0.0098f,0.1235f, 0.0098f,0.1215f },
                    new[]{ 0.13f, 0.12f, 0.17f, 0.25f, 0.22f, 0.08f }, new[] { 2 }, 20);
            // The lens fills that rim's inner radius at z 0.1218, just behind the rim's front. The
            // ring tones give it concentric bands.
            _lens   = Rings(new[] { 0f, 0.22f, 0.30f, 0.50f, 0.56f, 0.75f, 0.80f, 1f },
                    new byte[] { 255, 255, 215, 235, 195, 225, 185, 205 }, 0.0098f, 0.1218f, 24);
        }

        /// <summary>
        /// Builds one child part per shared mesh, in metres in the mount's space, with +z toward
        /// where the barrel points. The lens renderer is returned so Update can swap its lit and
        /// dark materials.
        /// </summary>
        internal static void Model(Transform parent, out Renderer lens)
        {
            Transform root = new GameObject("Model").transform;
            root.SetParent(parent, false);

            // The clamp under the body and its knob.
            Fit(_clamp, Body,     0,        0.004f, 0.050f, 0, 0);
            // Lathe parts turn about z. An x rotation of -90 stands a part up along +y, and a y
            // rotation of 90 or -90 points it along +x or -x.
            Fit(_knob,  Body, -0.011f,      0.004f, 0.050f, 0, -90);

            Fit(_case, Body, 0, 0.025f, 0.050f, 0, 0);
            Fit(_top,  Body, 0, 0.025f, 0.050f, 0, 0);

            // The controls on top: the dial and its lever.
            Fit(_dial, Body, 0, 0.0415f, 0.083f, -90, 0);
            Fit(_lever, Body, 0, 0.049f, 0.083f, 0, 0);
            // Fixing screws at each end of the control pad.
            Fit(_screw, Body,  -0.0085f, 0.0455f, 0.091f, 0, 0);
            Fit(_screw, Body,   0.0085f, 0.0455f, 0.091f, 0, 0);
            Fit(_pad, Body, 0.004f,  0.0415f, 0.047f, -90, 0);
            Fit(_label, Body,  -0.013f, 0.0419f, 0.021f,  0, 0);
            // A red band.
            Fit(_band, Body,   -0.013f, 0.0421f, 0.0085f, 0, 0);
            // A yellow diamond sign.
            Fit(_sign, Body, -0.009f, 0.0421f, 0.025f, 0, 45);
            Fit(_adjust, Body,  0.017f, 0.0415f, 0.018f, -90, 0);

            // The side cap, and the two ports with their dots: the laser's red one and a
            // clear one.
            Fit(_cap, Body, 0.032f, 0.025f, 0.072f, 0, 90);
            Fit(_port,   Body, -0.018f, 0.033f, 0.1000f, 0, 0);
            Fit(_port,   Body, -0.004f, 0.033f, 0.1000f, 0, 0);
            // Red follows the laser colour through Tint; the second, clear port gets the dark lens
            // colour.
            Fit(_dot,    Red,  -0.018f, 0.033f, 0f,      0, 0);
            Fit(_dot,    LensOff, -0.004f, 0.033f, 0f,      0, 0);

            Fit(_torch, Body, -0.017f, 0.016f, 0f, 0, 0);
            lens = Fit(_lens, LensOff, -0.017f, 0.016f, 0f, 0, 0);

            // Places one part under root, rotating it only when an angle is given.
            Renderer Fit(Mesh mesh, Material mat, float x, float y, float z, float rx = 0, float ry = 0)
            {
                Renderer r = Part(root, mesh, mat);
                r.transform.localPosition = new Vector3(x, y, z);
                if (rx != 0 || ry != 0) r.transform.localRotation = Quaternion.Euler(rx, ry, 0);
                return r;
            }
        }

        // Sets the spot's strength: a warm tint on its four lighting passes, and the
        // added glow on the last.
        internal static void Light(float most, float add)
        {
            // The four multiplying passes compound, each leaving scene × (1 + applied), so
            // together they give scene × most. For most = 1.6, applied ≈ 0.125 and 1.125⁴ ≈ 1.6.
            // most is kept within 1..16.
            float applied = Mathf.Pow(Math.Clamp(most, 1f, 16f), 0.25f) - 1f;
            // Green and blue are slightly lower, which warms the light.
            Color warm = new Color(applied, applied * 0.97f, applied * 0.92f, 1f);
            for (int i = 0; i < 4; i++) LightMats[i].SetColor(_colorId, warm);
            LightMats[4].SetColor(_colorId, new Color(add, add * 0.95f, add * 0.86f, 1f));
        }

        /// <summary>
        /// A child renderer for one model part, with shadow casting off.
        /// </summary>
        private static Renderer Part(Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject("Part");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial  = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        internal static GameObject Show(Mesh mesh, Material[] mats)
        {
            var go = new GameObject("IxvaVel_TacLightFx");
            // Effect objects survive scene loads and are removed only by Unit.Destroy.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // The order of the materials decides which submesh each one draws.
            r.sharedMaterials  = new Il2CppReferenceArray<Material>(mats);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows    = false;
            return go;
        }

        // A mesh that is rewritten every frame.
        internal static Mesh Dynamic(Vector3[] v, Color32[] c, Vector2[] uv, int[] t)
        {
            var mesh = new Mesh { name = "IxvaVel_TacLight" };
            // Marks the buffers as frequently rewritten.
            mesh.MarkDynamic();
            mesh.vertices = v;
            mesh.colors32 = c;
            mesh.uv       = uv;
            mesh.triangles = t;
            return mesh;
        }

        internal static Vector2[] QuadUv(int n)
        {
            var uv = new Vector2[n * 4];
            for (int q = 0; q < n; q++)
            {
                // Per quad, corner 0 is (0,0), 1 is (1,0), 2 is (0,1) and 3 is (1,1). Unset fields
                // stay 0.
                uv[q * 4 + 1].x = 1; uv[q * 4 + 2].y = 1; uv[q * 4 + 3].x = 1;
                uv[q * 4 + 3].y = 1;
            }
            return uv;
        }

        internal static int[] QuadTris(int n)
        {
            var t = new int[n * 6];
            for (int q = 0; q < n; q++)
            {
                int v = q * 4, o = q * 6;
                // Two triangles per quad, sharing the edge between corners 1 and 2.
                t[o] = v; t[o + 1] = v + 2; t[o + 2] = v + 1;
                t[o + 3] = v + 1; t[o + 4] = v + 2; t[o + 5] = v + 3;
            }
            return t;
        }

        internal static Mesh LaserMesh(Vector3[] v)
        {
            // Every vertex starts white at the texture's centre, which the core strip keeps.
            var c   = new Color32[18];
            var uv  = new Vector2[18];
            for (int i = 0; i < 18; i++) { c[i] = new Color32(255, 255, 255, 255); uv[i] = new Vector2(0.5f, 0.5f); }
            // The soft strip fades to nothing at its edges and is dimmer along its middle.
            int[] stops = new[] { 4, 6, 7, 9 };
            // Black adds nothing under additive blending, so the soft strip fades out at its
            // sides.
            foreach (int s in stops) c[s] = new Color32(0, 0, 0, 255);
            c[5] = c[8] = new Color32(90, 90, 90, 255);

            // The dot and its halo take the whole texture.
            for (int i = 0; i < 2; i++)
            {
                int o = 10 + i * 4;
                uv[o]     = new Vector2(0f, 0f);
                uv[o + 1] = new Vector2(1f, 0f);
                uv[o + 2] = new Vector2(0f, 1f);
                uv[o + 3] = new Vector2(1f, 1f);
            }

            var mesh = new Mesh { name = "IxvaVel_TacLightLaser" };
            mesh.MarkDynamic();
            mesh.vertices = v;
            mesh.colors32 = c;
            mesh.uv       = uv;
            // Submesh 0 holds the strips and the dot and draws with LaserMat; submesh 1 is the
            // halo and draws with LaserHalo, matching the order given to Show.
            mesh.subMeshCount = 2;
            // The soft strip is four triangles through the middle vertices 5 and 8, so each side
            // blends from edge to middle.
            mesh.SetTriangles(new[] { 0,2,1, 1,2,3, 4,7,5, 5,7,8, 5,8,6, 6,8,9, 10,12,11, 11,12,13 }, 0);
            mesh.SetTriangles(new[] { 14,16,15, 15,16,17 }, 1);
            return mesh;
        }

        internal static Color32[] LaserColors()
        {
            var c = new Color32[8];
            for (int i = 0; i < 4; i++) c[i] = new Color32(230, 230, 230, 255);
            for (int i = 4; i < 8; i++) c[i] = new Color32(255, 255, 255, 255);
            return c;
        }

        // The spot: a disc bright in the middle, falling off toward its rim.
        private static Mesh SpotDisc()
        {
            var radii = new float[33];
            var tone  = new byte[33];
            for (int i = 0; i <= 32; i++)
            {
                // At r = 0 the three terms are 0.5, 0.44 and 0.06, giving full tone 255. By r = 1
                // all three are at or near 0, so the rim is black.
                float r = i / 32f, d = r * r;
                float fall = MathF.Exp(-d * 28f) * 0.5f + (1f - Mathf.SmoothStep(0f, 1f, (r - 0.74f) / 0.22f)) * 0.44f
                           + (1f - Mathf.SmoothStep(0f, 1f, (r - 0.4f) / 0.6f)) * 0.06f;
                // Radii run up to 0.5, so the disc is one unit across at scale 1.
                radii[i] = r * 0.5f;
                tone[i]  = (byte)(Math.Clamp(fall, 0f, 1f) * 255f);
            }
            // 56 sides over 32 rings gives 1 + 32 × 56 = 1793 vertices.
            return Rings(radii, tone, 1f, 0f, 56);
        }

        private static Texture2D Spot()
        {
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Pixel centres map to -1..1, so d is 1 at the middle of each edge.
                float dx = (x + 0.5f) / 64 * 2 - 1, dy = (y + 0.5f) / 64 * 2 - 1;
                float d  = MathF.Sqrt(dx * dx + dy * dy);
                // A bright core plus a soft shoulder. The centre's 1.02 is clamped to 1, and from
                // d = 1 outward the value is about 0.
                float f  = Math.Clamp(MathF.Exp(-d * d * 14f) * 0.6f + (1 - Mathf.SmoothStep(0, 1, (d - 0.62f) / 0.38f)) * 0.42f, 0f, 1f);
                byte b   = (byte)(f * 255);
                px[y * 64 + x] = new Color32(b, b, b, 255);
            }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
                { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            tex.SetPixels32(px);
            // Builds the mip chain and frees the CPU copy, so the pixels cannot be read back
            // afterward.
            tex.Apply(true, true);
            return tex;
        }

        // A flat disc of rings, each ring shaded by its own tone.
        private static Mesh Rings(float[] radii, byte[] tone, float scale, float z, int sides)
        {
            // Vertex 0 is the centre and takes tone[0]; ring i starts at vertex 1 + (i-1) × sides.
            var v = new List<Vector3> { new Vector3(0, 0, z) };
            var c = new List<Color32> { new Color32(tone[0], tone[0], tone[0], 255) };
            var t = new List<int>();
            for (int i = 1; i < radii.Length; i++) for (int s = 0; s < sides; s++)
            {
                float a = s * 6.2832f / sides, r = radii[i] * scale;
                v.Add(new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, z));
                c.Add(new Color32(tone[i], tone[i], tone[i], 255));
            }
            // A fan joins the centre to the first ring. radii[0] gives no ring of its own.
            for (int s = 0; s < sides; s++) { t.Add(0); t.Add(1 + s); t.Add(1 + (s + 1) % sides); }
            for (int ring = 1; ring + 1 < radii.Length; ring++) for (int s = 0; s < sides; s++)
            {
                // Each quad joins a and its neighbour b with a + sides and b + sides on the next
                // ring out; the modulo closes the circle.
                int n = (s + 1) % sides, a = 1 + (ring - 1) * sides + s, b = 1 + (ring - 1) * sides + n;
                t.Add(a); t.Add(a + sides); t.Add(b);
                t.Add(b); t.Add(a + sides); t.Add(b + sides);
            }
            return Static(v, c, t);
        }

        // Turned about the z axis from (radius, z) pairs: band `i` takes `shade[i]`, and the
        // bands listed in `knurled` get twice the sides with every other one darker.
        private static Mesh Lathe(float[] rz, float[] shade, int[] knurled, int sides)
        {
            // Example: the pad's four points make three bands, the side, a chamfer and a flat top
            // closing at radius 0.
            var v = new List<Vector3>();
            var c = new List<Color32>();
            var t = new List<int>();
            for (int i = 0; i + 1 < rz.Length / 2; i++)
            {
                float r0 = rz[i * 2],     z0 = rz[i * 2 + 1];
                float r1 = rz[i * 2 + 2], z1 = rz[i * 2 + 3];
                bool knurl = Array.IndexOf(knurled, i) >= 0;
                int steps  = knurl ? sides * 2 : sides;
                int start  = v.Count;
                // Each band has its own steps + 1 columns, the last repeating the first angle, so
                // the seam has its own vertices. The last column adds no triangles.
                for (int s = 0; s <= steps; s++)
                {
                    float a = s * 6.2832f / steps, cos = MathF.Cos(a), sin = MathF.Sin(a);
                    // Brightest where sin is 1, toward +y in the part's space, and at half
                    // strength over the lower half. Knurled bands darken every other column to
                    // 72%.
                    float light = shade[i] * (0.5f + 0.5f * MathF.Max(0f, sin)) * (knurl && s % 2 == 1 ? 0.72f : 1f);
                    byte lit    = (byte)(Math.Clamp(light, 0f, 1f) * 255f);
                    v.Add(new Vector3(cos * r0, sin * r0, z0));
                    v.Add(new Vector3(cos * r1, sin * r1, z1));
                    c.Add(new Color32(lit, lit, lit, 255));
                    c.Add(new Color32(lit, lit, lit, 255));
                    if (s == steps) continue;
                    int q = start + s * 2;
                    t.Add(q); t.Add(q + 1); t.Add(q + 2);
                    t.Add(q + 2); t.Add(q + 1); t.Add(q + 3);
                }
            }
            return Static(v, c, t);
        }

        /// <summary>
        /// Tries three URP unlit shaders in turn, then sets the blend factors, queue and texture,
        /// with a white base colour.
        /// </summary>
        private static Material Mat(BlendMode src, BlendMode dst, int queue, Texture tex)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit (Particles)")
                         ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                         ?? Shader.Find("Universal Render Pipeline/Unlit");
            var mat = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = queue };
            mat.SetFloat("_SrcBlend", (int)src);
            mat.SetFloat("_DstBlend", (int)dst);
            // Queues below 2450 write depth like opaque geometry. Higher queues don't, so they
            // never block what draws after them.
            mat.SetFloat("_ZWrite", queue < 2450 ? 1 : 0);
            // With culling off, flat discs and strips show from both sides.
            mat.SetFloat("_Cull", 0f);
            // Transparent queues get the transparent surface type as well.
            if (queue >= 2450)
            {
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", Color.white);
            return mat;
        }

        // An open tube along z from `from` to `to`.
        private static Mesh Cylinder(float radius, float from, float to, int sides, float shade)
        {
            var v = new List<Vector3>();
            var c = new List<Color32>();
            var t = new List<int>();
            for (int i = 0; i <= sides; i++)
            {
                float a = i * 6.2832f / sides, cos = MathF.Cos(a) * radius, sin = MathF.Sin(a) * radius;
                byte bright = (byte)(255f * (shade * (0.55f + 0.45f * MathF.Max(0f, MathF.Sin(a)))
                    * (i % 2 == 0 ? 1f : 0.85f)));
                v.Add(new Vector3(cos, sin, from)); v.Add(new Vector3(cos, sin, to));
                c.Add(new Color32(bright, bright, bright, 255));
                c.Add(new Color32(bright, bright, bright, 255));
                if (i == sides) continue;
                int j = i * 2;
                t.Add(j); t.Add(j + 1); t.Add(j + 2);
                t.Add(j + 2); t.Add(j + 1); t.Add(j + 3);
            }
            return Static(v, c, t);
        }

        /// <summary>
        /// A fan with a white centre and a slightly darker rim, facing along z.
        /// </summary>
        private static Mesh Disc(float radius, float z, int sides)
        {
            var v = new List<Vector3> { new Vector3(0, 0, z) };
            var c = new List<Color32> { new Color32(255, 255, 255, 255) };
            var t = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                float a = i * 6.2832f / sides;
                v.Add(new Vector3(MathF.Cos(a) * radius, MathF.Sin(a) * radius, z));
                c.Add(new Color32(220, 220, 220, 255));
                t.Add(0); t.Add(1 + i); t.Add(1 + (i + 1) % sides);
            }
            return Static(v, c, t);
        }

        /// <summary>
        /// The same grey weight on all three channels.
        /// </summary>
        private static Mesh Box(Vector3 center, Vector3 half, float shade)
            => Box(center, half, shade, shade, shade);

        // Per-channel weights, for the coloured parts.
        private static Mesh Box(Vector3 center, Vector3 half, float r, float g, float bl)
        {
            var v = new List<Vector3>();
            var c = new List<Color32>();
            var t = new List<int>();
            Vector3[] normals =
            {
                Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back,
            };
            foreach (var n in normals)
            {
                // The two directions across the face: x for the top and bottom faces, y for the
                // rest.
                Vector3 axis = n.y != 0 ? Vector3.right : Vector3.up;
                Vector3 side = Vector3.Cross(n, axis);
                int start    = v.Count;
                // The normal's y sets the light: tops 1.2 × 255, capped at 255 per channel, sides
                // 0.8 and bottoms 0.6. A shade of 0.14 gives 42, 28 and 21.
                float k = 255f * (0.6f + 0.4f * Math.Max(0, n.y + 0.5f));   // tops brighter than bottoms
                byte rb = (byte)Math.Min(255f, r * k), gb = (byte)Math.Min(255f, g * k), bb = (byte)Math.Min(255f, bl * k);
                for (int q = 0; q < 4; q++)
                {
                    // Corners go (-,-), (+,-), (+,+), (-,+) around the face, so triangles (0,1,2)
                    // and (0,2,3) cover it.
                    float a = q is 0 or 3 ? -1f : 1f, b = q < 2 ? -1f : 1f;
                    // The normal plus the two unit offsets reaches a corner of a 2-unit cube,
                    // which the half-sizes then scale.
                    Vector3 point = n + axis * a + side * b;
                    v.Add(center + Vector3.Scale(point, half));
                    c.Add(new Color32(rb, gb, bb, 255));
                }
                t.Add(start); t.Add(start + 1); t.Add(start + 2);
                t.Add(start); t.Add(start + 2); t.Add(start + 3);
            }
            return Static(v, c, t);
        }

        /// <summary>
        /// Turns the gathered lists into a fixed mesh that survives unloads of unused assets.
        /// </summary>
        private static Mesh Static(List<Vector3> v, List<Color32> c, List<int> t)
        {
            var mesh = new Mesh { name = "IxvaVel_TacLightModel", hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.vertices = v.ToArray();
            mesh.colors32 = c.ToArray();
            // Every UV is zero, so any texture is sampled at a single texel.
            mesh.uv       = new Vector2[v.Count];
            mesh.triangles = t.ToArray();
            // Computed once, since these meshes never change.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
