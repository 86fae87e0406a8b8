/*
 * Runs a two-pull placement session for one gun: Start captures the gun, its collider set and the
 * current clip points and shows the laser. Tick must be called every frame; it aims the laser from
 * the hand not holding the gun and reacts to trigger pulls. Stop tears the session down. All
 * session state lives in static fields, so only one gun is placed at a time and a new Start
 * overwrites the last one. The laser, dot and both marker spheres are built once and reused, and
 * the second pull hands both points to SlingMod.SetCustomPoints.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Sling
{
    /// <summary>
    /// Point-and-shoot placement for the sling clips: a laser out of the free hand,
    /// ray-cast against the gun's own collider bodies. First pull is the back
    /// clip, second pull is the front clip, both recorded as gun-root-local points.
    /// </summary>
    internal static class ClipPlacer
    {
        /// <summary>
        /// Longest laser reach in metres; the ray test ignores anything farther, and on a miss the
        /// drawn line ends here.
        /// </summary>
        private const float Range = 2.5f;
        /// <summary>
        /// Seconds without a pull before Tick gives up; every pull, hit or miss, pushes the
        /// deadline out again.
        /// </summary>
        private const float Timeout = 90f;

        private static Gun _gun;
        private static Transform _root;
        private static Collider[] _cols;
        /// <summary>
        /// 0 while waiting for the back clip, 1 while waiting for the front one.
        /// </summary>
        private static int _step;
        /// <summary>
        /// Back clip from the first pull, kept root-local so it stays valid however the gun moves
        /// before the second pull.
        /// </summary>
        private static Vector3 _rearLocal;
        /// <summary>
        /// Hysteresis state for TriggerPulled: whether the trigger counted as held on the previous
        /// read.
        /// </summary>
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
        /// A session runs exactly while a gun is stored; Stop clears it.
        /// </summary>
        internal static bool Active => _gun != null;

        internal static void Start(Gun gun, Vector3 currentFront, Vector3 currentRear)
        {
            // A gun without an interactable host has no root to express points in, so nothing
            // starts and Active stays false.
            if (gun == null || gun.host == null) return;
            _gun = gun;
            _root = gun.host.transform;
            // Takes the collider set GunAnalyzer caches per gun, building it on first use.
            _cols = GunAnalyzer.Colliders(gun);
            _step = 0;
            // Starts as held so a trigger still down from opening the session does not set the
            // back clip at once; it must drop to 0.35 or below first.
            _triggerHeld = true;
            _until = Time.time + Timeout;

            Ensure();
            _laserGo.SetActive(true);
            // Shows where the clips are now, in white, before any pull.
            Park(_rearMark, currentRear, _white);
            Park(_frontMark, currentFront, _white);
            SlingMod.Notify("Point your free hand at the BACK of the gun (where the strap meets the stock) and pull the trigger");
        }

        internal static void Stop()
        {
            // Clearing _gun makes Active false and turns Tick into a no-op.
            _gun = null;
            _root = null;
            _cols = null;
            if (_laserGo == null) return;
            // Markers are parented to the gun root while placing, so they are moved back under the
            // laser object before hiding; left on the gun, they would be destroyed along with it.
            foreach (Transform t in new[] { _dot, _rearMark, _frontMark })
            {
                if (t == null) continue;
                t.SetParent(_laserGo.transform, false);
                t.gameObject.SetActive(false);
            }
            _laserGo.SetActive(false);
        }

        internal static void Tick()
        {
            if (_gun == null) return;
            // Ends the session if the gun's root is lost, the gun is deactivated, the deadline has
            // passed, or any marker object has been destroyed.
            if (_root == null || !_gun.gameObject.activeInHierarchy || Time.time > _until
                || _rearMark == null || _frontMark == null || _dot == null)
            {
                Stop();
                SlingMod.Notify("Clip placement stopped");
                return;
            }

            bool left = PointerIsLeft();
            BaseController controller = left ? Player.LeftController : Player.RightController;
            // With no controller this frame, the laser is left as it was and the session waits.
            if (controller == null) return;

            Transform from = controller.transform;
            Vector3 origin = from.position;
            Vector3 dir = from.forward;

            bool hit = Cast(origin, dir, out Vector3 point, out Vector3 normal);

            // Red while placing the back clip, green for the front, on both the line and the dot.
            Material mat = _step == 0 ? _red : _green;
            _line.sharedMaterial = mat;
            _line.SetPosition(0, origin);
            _line.SetPosition(1, hit ? point : origin + dir * Range);

            // Toggles the dot only when its visibility changes.
            if (_dot.gameObject.activeSelf != hit) _dot.gameObject.SetActive(hit);
            if (hit)
            {
                // Lifted 2 mm off the surface along the hit normal.
                _dot.position = point + normal * 0.002f;
                _dotRenderer.sharedMaterial = mat;
            }

            // Everything below runs only on the frame a pull is detected.
            if (!TriggerPulled(left)) return;

            _until = Time.time + Timeout;

            if (!hit)
            {
                SlingMod.Notify("Point the laser at the gun itself");
                return;
            }

            // The stored point is sunk 4 mm into the body along the normal, then made local to the
            // gun root so it moves with the gun.
            Vector3 rootLocal = _root.InverseTransformPoint(point - normal * 0.004f);

            if (_step == 0)
            {
                _rearLocal = rootLocal;
                Park(_rearMark, rootLocal, _red);
                _step = 1;
                SlingMod.Notify("Back clip set. Now point at the FRONT (the handguard) and pull the trigger");
                return;
            }

            // Stop clears _gun, so the gun and back point are copied first; SetCustomPoints takes
            // the front point before the rear one.
            Gun gun = _gun;
            Vector3 rear = _rearLocal;
            Stop();
            SlingMod.SetCustomPoints(gun, rootLocal, rear);
        }

        private static bool PointerIsLeft()
        {
            bool left = Holds(Player.LeftHand);
            bool right = Holds(Player.RightHand);
            // If exactly one hand holds the gun, the other hand points, so a right-hand hold
            // returns true and the left controller points. If neither hand holds it, the right
            // controller points.
            if (left != right) return right;
            if (!left) return false;
            Grip trigger = _gun.triggerGrip;
            // both hands on it: fire with whichever one is not on the trigger
            return trigger == null || Player.LeftHand.m_CurrentAttachedGO != trigger.gameObject;
        }

        private static bool Holds(Hand hand)
        {
            GameObject go = hand != null ? hand.m_CurrentAttachedGO : null;
            // A hand holds the gun when the object it is attached to belongs to the gun's host.
            return go != null && go.GetComponentInParent<InteractableHost>() == _gun.host;
        }

        // Hysteresis so a pull held across several frames counts once.
        private static bool TriggerPulled(bool left)
        {
            // Stays 0, read as released, when the device is invalid, the value cannot be read, or
            // the query throws.
            float trigger = 0f;
            try
            {
                UnityEngine.XR.InputDevice device = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(left
                    ? UnityEngine.XR.XRNode.LeftHand
                    : UnityEngine.XR.XRNode.RightHand);
                if (device.isValid)
                    device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.trigger, out trigger);
            }
            catch { }
            // Arming needs more than 0.75, release needs 0.35 or less. Example: a value of 0.8
            // fires once; 0.5 on the next frame still counts as held; after 0.3, a fresh 0.8 fires
            // again.
            bool pull = trigger > (_triggerHeld ? 0.35f : 0.75f);
            bool fire = pull && !_triggerHeld;
            _triggerHeld = pull;
            return fire;
        }

        // The gun's own body colliders only, so nothing else in the way stops the laser.
        private static bool Cast(Vector3 origin, Vector3 dir, out Vector3 point, out Vector3 normal)
        {
            normal = point = default;
            if (_cols == null) return false;
            Ray ray = new Ray(origin, dir);
            // Each hit shrinks the search distance, so the last recorded hit is the nearest one
            // within Range, whatever order the colliders come in.
            float best = Range;
            bool hit = false;
            foreach (Collider col in _cols)
            {
                // Skips colliders destroyed, disabled or deactivated since the set was cached.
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
            // Converts the root-local point to world, then parents the mark under the gun root
            // while keeping that world position, so it follows the gun until Stop takes it back.
            // Needs _root and _laserGo already set.
            mark.SetParent(_laserGo.transform, false);
            mark.position = _root.TransformPoint(local);
            mark.SetParent(_root, true);
            mark.GetComponent<MeshRenderer>().sharedMaterial = mat;
            mark.gameObject.SetActive(true);
        }

        private static void Ensure()
        {
            // Reuses the objects if all four exist; otherwise whatever remains is destroyed and
            // the whole set is rebuilt.
            if (_laserGo != null && _dot != null && _rearMark != null && _frontMark != null) return;

            if (_laserGo != null) UnityEngine.Object.Destroy(_laserGo);
            if (_rearMark != null) UnityEngine.Object.Destroy(_rearMark.gameObject);
            if (_frontMark != null) UnityEngine.Object.Destroy(_frontMark.gameObject);

            // Materials are made once and kept across level loads.
            if (_red is null) _red = Mat(new Color(1f, 0.22f, 0.18f, 1f));
            if (_green is null) _green = Mat(new Color(0.30f, 1f, 0.35f, 1f));
            if (_white is null) _white = Mat(new Color(1f, 1f, 1f, 0.75f));

            // The laser object survives level loads, and the dot and markers are its children, so
            // they survive too while not parked on a gun.
            _laserGo = new GameObject("Sling_ClipLaser");
            UnityEngine.Object.DontDestroyOnLoad(_laserGo);
            _laserGo.hideFlags = HideFlags.DontUnloadUnusedAsset;

            _line = _laserGo.AddComponent<LineRenderer>();
            _line.positionCount = 2;
            _line.useWorldSpace = true;
            _line.startWidth = 0.004f;
            _line.endWidth = 0.002f;
            _line.numCapVertices = 0;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.sharedMaterial = _red;

            // The built-in sphere's scale equals its diameter: a 12 mm dot and 18 mm markers.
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
            // The collider is removed so the spheres have no physics presence.
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.SetParent(_laserGo.transform, false);
            go.transform.localScale = new Vector3(size, size, size);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sharedMaterial = _white;
            return go.transform;
        }

        private static Material Mat(Color c)
        {
            // Uses the first of the three shaders that Shader.Find returns.
            Material m = new Material(Shader.Find("UI/Default")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Universal Render Pipeline/Unlit"));
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The overlay queue and, where the shader has it, a UI depth test of Always make the
            // laser draw regardless of depth, so the gun does not hide it.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
            // The colour goes to whichever of the two common colour properties the shader exposes.
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("unity_GUIZTestMode")) m.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            return m;
        }
    }
}
