/*
 * Lets the player mark where a tactical light goes on the gun they hold. Start toggles a pointing
 * session, and Tick must run every frame to aim a laser from the other hand at the gun's colliders
 * and watch that hand's trigger. The first pull that lands on the gun passes a root-local point
 * and surface normal to TacLightMod.Place and ends the session. The session also ends after 90 s,
 * or once the gun is deactivated.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace TacLight
{
    internal static class Placer
    {
        /// <summary>
        /// Longest ray in metres; it is also the drawn length when nothing is hit.
        /// </summary>
        private const float Range = 2.5f;

        private static Gun _gun;
        private static Collider[] _cols;

        private static LineRenderer _line;
        private static GameObject _laser;
        private static Transform _dot;
        private static bool _held;
        private static float _until;

        internal static void Start()
        {
            // Start works as a toggle: calling it during a session cancels that session.
            if (_gun != null)
            {
                Stop();
                TacLightMod.Notify("Placing cancelled");
                return;
            }

            // The right hand's gun wins when both hands hold one.
            Gun gun = TacLightMod.Held(Player.RightHand) ?? TacLightMod.Held(Player.LeftHand);
            if (gun == null)
            {
                TacLightMod.Notify("Hold the gun first");
                return;
            }

            _gun = gun;
            _cols = Sling.GunAnalyzer.Colliders(gun);
            // Falls back to every active collider under the gun root, trigger colliders included,
            // when the sling's body set is empty.
            if (_cols.Length == 0)
                _cols = TacLightMod.Root(gun).GetComponentsInChildren<Collider>(false).ToArray();
            // The 90 s deadline is set only here; pulls do not extend it.
            _until = Time.time + 90f;
            // Starts as held so a trigger still down from starting must be released before it can
            // fire.
            _held = true;

            Ensure();
            _laser.SetActive(true);
            TacLightMod.Notify("Point your free hand at the gun and pull its trigger where the light goes");
        }

        internal static void Stop()
        {
            _gun = null;
            if (_laser != null)
                _laser.SetActive(false);
        }

        private static void Ensure()
        {
            // Built once and reused; the laser survives level loads, and the dot lives under it as
            // a child.
            if (_laser != null && _dot != null) return;

            Material line = new Material(Shader.Find("UI/Default")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Universal Render Pipeline/Unlit"));
            line.hideFlags = HideFlags.DontUnloadUnusedAsset;
            line.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
            Color color = new Color(0.3f, 0.95f, 1f, 1f);
            if (line.HasProperty("_Color")) line.SetColor("_Color", color);
            if (line.HasProperty("_BaseColor")) line.SetColor("_BaseColor", color);
            if (line.HasProperty("unity_GUIZTestMode")) line.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);

            _laser = new GameObject("IxvaVel_TacLightPointer");
            Object.DontDestroyOnLoad(_laser);

            _line = _laser.AddComponent<LineRenderer>();
            _line.positionCount = 2;
            _line.useWorldSpace = true;
            _line.startWidth = 0.004f;
            _line.endWidth = 0.002f;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.sharedMaterial = line;

            GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the dot has no physics presence; the line and the dot
            // share one material.
            Object.Destroy(dot.GetComponent<Collider>());
            dot.transform.SetParent(_laser.transform, false);
            dot.transform.localScale = Vector3.one * 0.014f;
            dot.GetComponent<MeshRenderer>().sharedMaterial = line;
            _dot = dot.transform;

            _laser.SetActive(false);
        }

        internal static void Tick()
        {
            if (_gun == null) return;
            if (!_gun.gameObject.activeInHierarchy || Time.time > _until)
            {
                Stop();
                TacLightMod.Notify("Placing stopped");
                return;
            }

            // The left hand points when the right hand holds this gun; otherwise the right hand
            // points.
            bool left = TacLightMod.Held(Player.RightHand) == _gun;
            BaseController controller = left ? Player.LeftController : Player.RightController;
            if (controller == null) return;

            Ray ray = new Ray(controller.transform.position, controller.transform.forward);

            RaycastHit best = default;
            float bestDist = Range;
            bool hit = false;
            // Each hit shrinks the ray length, so the nearest hit within Range is the one kept.
            foreach (Collider col in _cols)
            {
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if (!col.Raycast(ray, out RaycastHit h, bestDist)) continue;
                bestDist = h.distance;
                best = h;
                hit = true;
            }

            _line.SetPosition(0, ray.origin);
            _line.SetPosition(1, hit ? best.point : ray.origin + ray.direction * Range);

            if (_dot.gameObject.activeSelf != hit) _dot.gameObject.SetActive(hit);
            if (hit) _dot.position = best.point;

            // Stays 0, read as released, if the device is invalid or the read throws.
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

            // Hysteresis: the value must pass 0.75 to fire and drop to 0.35 or below to release,
            // so one held pull fires only once.
            bool pull = trigger > (_held ? 0.35f : 0.75f);
            bool fire = pull && !_held;
            _held = pull;

            if (!fire) return;

            if (!hit)
            {
                TacLightMod.Notify("Point the laser at the gun itself");
                return;
            }

            Transform root = TacLightMod.Root(_gun);
            // Stop clears _gun, so the gun is copied first.
            Gun gun = _gun;
            Stop();

            // The point is lifted 4 mm off the surface along the normal, and both the point and
            // the normal are made local to the gun root.
            TacLightMod.Place(gun,
                root.InverseTransformPoint(best.point + best.normal * 0.004f),
                root.InverseTransformDirection(best.normal));
        }
    }
}
