/*
 * Runs a two-step laser placement of a gun's strap clip points. Start records the gun, its root
 * transform and its body colliders from GunAnalyzer, shows white markers at the current ends, and
 * arms a timeout. Tick must then run every frame while Active. It aims a line from the controller
 * of the hand that is not holding the gun and raycasts only against those colliders. The first
 * fresh trigger pull stores the rear point in root-local space, and the second ends placement and
 * passes both points to SetCustomPoints. The laser, dot and marker objects are built once, survive
 * scene loads and are reused by later sessions.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;
using InputDevice = UnityEngine.XR.InputDevice;
using CommonUsages = UnityEngine.XR.CommonUsages;
using XRNode = UnityEngine.XR.XRNode;
using static Sling.SlingMod;
namespace Sling;
/// <summary> Lets the player pick the two spots where a strap's contact points sit, using a laser from the free hand; applied on the second trigger pull. </summary>
internal static class ClipPlacer
{
    /// <summary>
    /// Metres; this is both the drawn laser length on a miss and the farthest distance a raycast
    /// accepts.
    /// </summary>
    private  const float Range = 2.5f;
    /// <summary>
    /// Seconds without a trigger pull before Tick gives up.
    /// </summary>
    private  const float Timeout = 90f;

    private static Gun _gun;
    private static Transform _root;
    private static Collider[] _cols;
    /// <summary>
    /// 0 while waiting for the rear point, 1 while waiting for the front point.
    /// </summary>
    private static int _step;
    /// <summary>
    /// The rear point in _root local space, held between the two pulls.
    /// </summary>
    private static Vector3 _rearLocal;
    private static bool _triggerHeld;
    private static float _until;

    private static GameObject _laserGo;
    private static LineRenderer _line;
    private static Transform _dot;
    private static Transform _rearMark;
    private static Transform _frontMark;
    private static MeshRenderer _dotRenderer;
    private static Material _red;
    private static Material _green;
    private static Material _white;

    /// <summary>
    /// True from Start until Stop clears _gun.
    /// </summary>
    internal static bool Active => _gun != null;

    /// <summary> currentFront/currentRear show where each end currently sits. </summary>
    internal static void Start(Gun gun, Vector3 currentFront, Vector3 currentRear)
    {
        if (gun == null || gun.host == null) return;
        _gun = gun;
        _root = gun.host.transform;
        _cols = GunAnalyzer.Colliders(gun);
        _step = 0;
        _triggerHeld = true; // the press that started placement may still be held; require a fresh one
        _until = Time.time + Timeout;
        Ensure();
        _laserGo.SetActive(true);
        // Park reparents under _laserGo, so it only works after Ensure has built the objects.
        Park(_rearMark, currentRear, _white);
        Park(_frontMark, currentFront, _white);
        Notify("Point your free hand at the BACK of the gun (where the strap meets the stock) and pull the trigger");
    }

    internal static void Stop()
    {
        _gun = null;
        _root = null;
        _cols = null;
        if (_laserGo == null) return;
        // Markers that Park attached to the gun are moved back under the laser object, so they are
        // not left on the gun or destroyed along with it.
        foreach (Transform t in new[] { _dot, _rearMark, _frontMark })
            if (t != null) { t.SetParent(_laserGo.transform, false); t.gameObject.SetActive(false); }
        _laserGo.SetActive(false);
    }

    internal static void Tick()
    {
        if (_gun == null) return;
        // Ends the session if the gun lost its host transform, was deactivated, timed out, or if a
        // marker object was destroyed.
        if (_root == null || !_gun.gameObject.activeInHierarchy || Time.time > _until
            || _rearMark == null || _frontMark == null || _dot == null)
        {
            Stop();
            Notify("Clip placement stopped");
            return;
        }

        bool left = PointerIsLeft();
        BaseController controller = left ? Player.LeftController : Player.RightController;
        if (controller == null) return;
        Transform xf = controller.transform;
        Vector3 origin = xf.position;
        Vector3 dir = xf.forward;

        bool hit = Cast(origin, dir, out Vector3 point, out Vector3 normal);
        // Red during the rear step, green during the front step.
        Material mat = _step == 0 ? _red : _green;
        _line.sharedMaterial = mat;
        _line.SetPosition(0, origin);
        _line.SetPosition(1, hit ? point : origin + dir * Range);

        if (_dot.gameObject.activeSelf != hit) _dot.gameObject.SetActive(hit);
        if (hit)
        {
            // Lifted 2 mm off the surface so the dot is not buried in it.
            _dot.position = point + normal * 0.002f;
            _dotRenderer.sharedMaterial = mat;
        }

        if (!TriggerPulled(left)) return;
        // Any fresh pull extends the timeout, including one that misses.
        _until = Time.time + Timeout;

        if (!hit) { Notify("Point the laser at the gun itself"); return; }
        // Pushed 4 mm into the surface and stored relative to the gun, so the point moves with the
        // gun.
        Vector3 local = _root.InverseTransformPoint(point - normal * 0.004f);

        if (_step == 0)
        {
            _rearLocal = local;
            Park(_rearMark, local, _red);
            _step = 1;
            Notify("Back clip set. Now point at the FRONT (the handguard) and pull the trigger");
        }
        else
        {
            // Copied before Stop, because Stop nulls these fields.
            Gun gun = _gun;
            Vector3 rear = _rearLocal;
            Stop();
            SetCustomPoints(gun, local, rear);
        }
    }

    /// <summary> The pointing hand is the one not holding the gun; trigger squeeze is what fires it. </summary>
    private static bool PointerIsLeft()
    {
        bool leftHolds = Holds(Player.LeftHand);
        bool rightHolds = Holds(Player.RightHand);
        // If exactly one hand holds the gun, the other hand points, so true is returned when the
        // right hand holds.
        if (leftHolds != rightHolds) return rightHolds;
        // If neither hand holds the gun, the right hand points.
        if (!leftHolds) return false;
        Grip trigger = _gun.triggerGrip;
        // If both hands hold the gun, the left hand points unless it is on the trigger grip.
        return trigger == null || Player.LeftHand.m_CurrentAttachedGO != trigger.gameObject;
    }

    private static bool Holds(Hand hand)
    {
        GameObject attached = hand != null ? hand.m_CurrentAttachedGO : null;
        // A hand counts as holding when its attached object belongs to this gun's host.
        return attached != null && attached.GetComponentInParent<InteractableHost>() == _gun.host;
    }

    private static bool TriggerPulled(bool left)
    {
        float value = 0f;
        try
        {
            InputDevice d = InputDevices.GetDeviceAtXRNode(left ? XRNode.LeftHand : XRNode.RightHand);
            // An invalid device or a thrown exception leaves value at 0, which reads as released.
            if (d.isValid) d.TryGetFeatureValue(CommonUsages.trigger, out value);
        }
        catch { }
        // separated thresholds so the finger resting near the trigger doesn't click it on and off
        bool pressed = value > (_triggerHeld ? 0.35f : 0.75f);
        // A pull counts only on the released-to-pressed edge. From released, 0.5 is not pressed;
        // once pressed, 0.5 stays held, and release needs 0.35 or less.
        bool fresh = pressed && !_triggerHeld;
        _triggerHeld = pressed;
        return fresh;
    }

    private static bool Cast(Vector3 origin, Vector3 dir, out Vector3 point, out Vector3 normal)
    {
        point = normal = default;
        if (_cols == null) return false;
        var ray = new Ray(origin, dir);
        // best shrinks to each hit's distance, so later colliders only count when they are nearer.
        // The result is the closest hit within Range.
        float best = Range;
        bool hit = false;
        foreach (Collider col in _cols)
        {
            if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
            if (!col.Raycast(ray, out RaycastHit h, best)) continue;
            best = h.distance;
            point = h.point;
            normal = h.normal;
            hit = true;
        }
        return hit;
    }

    private static void Park(Transform mark, Vector3 local, Material mat)
    {
        // Parking under the laser object, setting the world position, then reparenting with
        // worldPositionStays keeps the marker at the gun-relative point.
        mark.SetParent(_laserGo.transform, false);
        mark.position = _root.TransformPoint(local);
        mark.SetParent(_root, true);
        mark.GetComponent<MeshRenderer>().sharedMaterial = mat;
        mark.gameObject.SetActive(true);
    }

    private static void Ensure()
    {
        // If any piece is missing, everything is rebuilt so no orphan remains.
        if (_laserGo != null && _dot != null && _rearMark != null && _frontMark != null) return;
        if (_laserGo != null) Object.Destroy(_laserGo);
        if (_rearMark != null) Object.Destroy(_rearMark.gameObject);
        if (_frontMark != null) Object.Destroy(_frontMark.gameObject);

        _red ??= Mat(new Color(1f, 0.22f, 0.18f, 1f));
        _green ??= Mat(new Color(0.30f, 1f, 0.35f, 1f));
        _white ??= Mat(new Color(1f, 1f, 1f, 0.75f));

        _laserGo = new GameObject("Sling_ClipLaser");
        // Keeps the laser and its children alive across scene loads.
        Object.DontDestroyOnLoad(_laserGo);
        _laserGo.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _line = _laserGo.AddComponent<LineRenderer>();
        _line.positionCount = 2;
        _line.useWorldSpace = true;
        _line.startWidth = 0.004f;
        _line.endWidth = 0.002f;
        _line.numCapVertices = 0;
        _line.shadowCastingMode = ShadowCastingMode.Off;
        _line.receiveShadows = false;
        _line.sharedMaterial = _red;

        _dot = Ball("Sling_ClipDot", 0.012f);
        _dotRenderer = _dot.GetComponent<MeshRenderer>();
        _rearMark = Ball("Sling_ClipBack", 0.018f);
        _frontMark = Ball("Sling_ClipFront", 0.018f);
        _laserGo.SetActive(false);
    }

    private static Transform Ball(string name, float size)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = name;
        go.SetActive(false);
        Collider col = go.GetComponent<Collider>();
        // The sphere's collider is removed so the markers take no part in physics.
        if (col != null) Object.Destroy(col);
        go.transform.SetParent(_laserGo.transform, false);
        go.transform.localScale = new Vector3(size, size, size);
        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.sharedMaterial = _white;
        return go.transform;
    }

    private static Material Mat(Color c)
    {
        // Tries several shaders in turn and uses the first one found.
        var m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"))
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 4000 // overlay queue
        };
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("unity_GUIZTestMode")) m.SetInt("unity_GUIZTestMode", 8); // always visible, even through the gun
        return m;
    }
}
