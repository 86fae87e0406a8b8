using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.XR;
using Selvetor;

namespace MagPalm
{
    /// <summary>
    /// Mag palming: eject a magazine and the hand holding the fresh one takes the old one along.
    ///
    /// <para>When a magazine is ejected, a hand that holds a fresh, loose magazine close to the magwell
    /// or to the ejected mag takes the ejected one: it glides next to the fresh mag and is then jointed
    /// to the hand, so one motion ejects and reloads. While it rides, its colliders are ignored against
    /// the fresh mag, the hand and the gun. Letting go of the grip drops it. Once the fresh mag is
    /// inserted, the old mag either falls away or, with Keep Old Mag After Reload, becomes a real grab
    /// for that hand. An empty hand with its grip held near the magwell can also catch the dropped mag.</para>
    /// </summary>
    public class MagPalmMod : SelvetorModule
    {
        public override string Name => "Mag Palming";

        internal static MelonLoader.MelonLogger.Instance Log;

        private static MelonLoader.MelonPreferences_Category _prefs;
        internal static MelonLoader.MelonPreferences_Entry<bool> Enabled;
        internal static MelonLoader.MelonPreferences_Entry<bool> Catch;
        internal static MelonLoader.MelonPreferences_Entry<bool> KeepAfterInsert;
        internal static MelonLoader.MelonPreferences_Entry<float> Reach;

        private const float SeatTime = 0.07f;

        // Mags that just left a magwell, with the gun they came out of when the socket reports it.
        private static readonly List<(Magazine mag, Gun gun, Vector3 well, float t)> _ejected = new List<(Magazine, Gun, Vector3, float)>();

        // Mags currently riding in a hand.
        private static readonly List<Palmed> _palmed = new List<Palmed>();

        // Collider pairs to restore after a mag finishes travelling.
        private static readonly List<(Collider mag, Collider other, float until)> _restore = new List<(Collider, Collider, float)>();
        private static float _nextError;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonLoader.MelonPreferences.CreateCategory("MagPalming");
            Enabled = _prefs.CreateEntry("Enabled", true, "Mag palming");
            Reach = _prefs.CreateEntry("Reach", 0.3f, "How close the fresh magazine must be to the gun's magwell (m)");
            Catch = _prefs.CreateEntry("Catch", true, "Catch the dropped magazine in an empty hand held under the magwell");
            KeepAfterInsert = _prefs.CreateEntry("KeepAfterInsert", true,
                "After the fresh mag goes in, the old one becomes a real grab");
            // A stored Reach of exactly 0.25 is moved up to the current default of 0.3; any other
            // saved value is left alone.
            if (Mathf.Approximately(Reach.Value, 0.25f))
            {
                Reach.Value = 0.3f;
            }

            Selvetor.Patches.Postfix("magpalm-eject", AccessTools.Method(typeof(Magazine), "OnEject"),
                typeof(MagPalmMod), nameof(AfterEject));
            // Stored mags, hands and colliders belong to the old scene, so all three lists are
            // emptied on every level load.
            BoneLib.Hooking.OnLevelLoaded += _ =>
            {
                _ejected.Clear();
                _palmed.Clear();
                _restore.Clear();
            };
        }

        public override void OnLateInitializeMelon()
        {
            var page = IxvaVel.Menu.CreatePage("Mag Palming", new Color(0.7f, 0.85f, 1f));
            page.CreateBool("Enabled", Color.white, Enabled.Value, v =>
            {
                Enabled.Value = v;
                Save();
                // Turning the mod off drops every riding mag at once and queues its ignored
                // collider pairs for restore.
                if (!v) ReleaseAll();
            });
            page.CreateBool("Catch With Empty Hand", Color.white, Catch.Value, v => { Catch.Value = v; Save(); });
            page.CreateBool("Keep Old Mag After Reload", Color.white, KeepAfterInsert.Value,
                v => { KeepAfterInsert.Value = v; Save(); });
            // Reach moves in steps of 0.05 m and stays between 0.1 and 0.6 m.
            page.CreateFloat("Reach (m)", Color.white, Reach.Value, 0.05f, 0.1f, 0.6f,
                v => { Reach.Value = v; Save(); });
        }

        private static void Save()
        {
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// The socket knows which gun the mag is leaving, and its position marks the magwell.
        /// </summary>
        private static void AfterEject(Magazine __instance)
        {
            try
            {
                if (!Enabled.Value || __instance == null) return;
                Gun gun = null;
                Vector3 pos = __instance.transform.position;
                // Reading the socket can throw; the gun then stays null and the mag's own position
                // stands in for the magwell.
                try
                {
                    var socket = __instance.magazinePlug != null ? __instance.magazinePlug._lastSocket : null;
                    var ammo = socket != null ? socket.TryCast<AmmoSocket>() : null;
                    gun = ammo != null ? ammo.gun : null;
                    if (socket != null) pos = socket.transform.position;
                }
                catch
                {
                }
                _ejected.Add((__instance, gun, pos, Time.time));
            }
            catch (System.Exception e)
            {
                Error(e);
            }
        }

        public override void OnUpdate()
        {
            // With nothing queued, the frame costs only this check.
            if (_ejected.Count == 0 && _palmed.Count == 0 && _restore.Count == 0) return;
            try
            {
                // These loops run backwards so RemoveAt(i) never skips the next entry.
                for (int i = _ejected.Count - 1; i >= 0; i--)
                {
                    var (mag, gun, well, t) = _ejected[i];
                    // An entry younger than 0.02 s is kept until a later frame.
                    if (Time.time - t < 0.02f) continue; // let the socket settle
                    bool exit = false;
                    try
                    {
                        exit = mag != null && mag.magazinePlug != null && mag.magazinePlug._isExitTransition;
                    }
                    catch
                    {
                    }
                    // A mag still in its exit transition waits up to 0.4 s after ejection; after
                    // that it is handled whether or not the exit has finished.
                    if (exit && Time.time - t < 0.4f) continue; // still coming out of the well
                    _ejected.RemoveAt(i);
                    // A mag that was already put back into a well is dropped from the queue
                    // without palming or catching.
                    if (mag == null || mag.isMagazineInserted) continue;
                    // Palming wins over catching; a mag that was palmed is never also caught.
                    if (TryPalm(mag, gun, well)) continue;
                    if (Catch.Value) TryCatch(mag, well);
                }

                for (int i = _palmed.Count - 1; i >= 0; i--)
                {
                    if (Step(_palmed[i])) _palmed.RemoveAt(i);
                }

                for (int i = _restore.Count - 1; i >= 0; i--)
                {
                    var r = _restore[i];
                    // Collisions come back only after the 0.6 s delay set in Release, so a dropped
                    // mag does not collide with the hand or gun it was touching when released.
                    if (Time.time < r.until) continue;
                    if (r.mag != null && r.other != null) Physics.IgnoreCollision(r.mag, r.other, false);
                    _restore.RemoveAt(i);
                }
            }
            catch (System.Exception e)
            {
                Error(e);
            }
        }

        /// <summary>
        /// A hand that already holds a different, loose magazine close to the magwell or to the
        /// ejected mag takes the ejected one along, so ejecting and reloading is one motion.
        /// </summary>
        private static bool TryPalm(Magazine mag, Gun gun, Vector3 well)
        {
            var rb = mag.GetComponentInParent<Rigidbody>();
            if (rb == null) return false;
            // A rigidbody already riding in a hand counts as palmed and is not added a second
            // time.
            foreach (var p in _palmed)
            {
                if (p.Rb == rb) return true;
            }

            Hand hand = null;
            Magazine fresh = null;
            bool left = false;
            // Starting best at Reach means a fresh mag must be strictly closer than Reach; when
            // both hands qualify, the closer one wins.
            float best = Reach.Value;
            foreach (var pair in new[] {(BoneLib.Player.LeftHand, true), (BoneLib.Player.RightHand, false)})
            {
                var h = pair.Item1;
                var go = h != null ? h.m_CurrentAttachedGO : null;
                var m = go != null ? go.GetComponentInParent<Magazine>() : null;
                if (m == null || m == mag || m.isMagazineInserted) continue;
                var pos = m.transform.position;
                // The smaller of the two distances counts, so a fresh mag near the ejected mag
                // qualifies even when far from the well.
                float d = Mathf.Min(Vector3.Distance(pos, well), Vector3.Distance(pos, mag.transform.position));
                if (d >= best) continue;
                best = d;
                hand = h;
                fresh = m;
                left = pair.Item2;
            }
            if (hand == null || hand.rb == null) return false;

            var freshRb = fresh.GetComponentInParent<Rigidbody>();
            var frame = freshRb != null ? freshRb.transform : fresh.transform;
            // This offset points across the palm from the fresh mag: +right for the left hand,
            // -right for the right hand.
            var handDir = hand.transform.right * (left ? 1f : -1f);
            // Example: the target sits 4.5 cm beside the fresh mag's frame and 1 cm behind it
            // along its forward axis.
            var target = frame.position + handDir * 0.045f - frame.forward * 0.01f;
            var targetRot = frame.rotation;
            var htr = hand.transform;

            var st = new Palmed
            {
                Hand = hand,
                Left = left,
                Rb = rb,
                Mag = mag,
                Fresh = fresh,
                Since = Time.time,
                LocalPos = htr.InverseTransformPoint(target),
                LocalRot = Quaternion.Inverse(htr.rotation) * targetRot,
                FromPos = rb.transform.position,
                FromRot = rb.transform.rotation,
                WasKinematic = rb.isKinematic,
            };

            // Each ignored pair is recorded in the Palmed entry so Release can restore it later.
            foreach (var col in rb.GetComponentsInChildren<Collider>())
            {
                if (col == null) continue;
                if (freshRb != null) IgnoreAll(st, col, freshRb.GetComponentsInChildren<Collider>());
                if (gun != null) IgnoreAll(st, col, gun.GetComponentsInChildren<Collider>());
                IgnoreAll(st, col, hand.GetComponentsInChildren<Collider>());
            }
            // The mag is kinematic during the glide so the position set in Step is not fought by
            // physics.
            rb.isKinematic = true;
            _palmed.Add(st);
            Buzz(left, 0.35f, 0.04f);
            return true;
        }

        private static bool Step(Palmed p)
        {
            if (p.Rb == null || p.Hand == null || !Enabled.Value)
            {
                Release(p);
                return true;
            }

            // Chase the hand until the mag has arrived, then hand it over to a physics joint.
            // The chase drives the mag itself, not its physics, so the hand can move freely
            // while the mag closes the distance.
            var htr = p.Hand.transform;
            var want = htr.TransformPoint(p.LocalPos);
            var wantRot = htr.rotation * p.LocalRot;

            if (p.Joint == null)
            {
                // The glide takes SeatTime (0.07 s); f runs from 0 to 1 over it.
                float f = Mathf.Clamp01((Time.time - p.Since) / SeatTime);
                // Smoothstep eases the start and end; for example, f = 0.5 stays 0.5 and f = 0.25
                // becomes about 0.156.
                f = f * f * (3f - 2f * f);
                p.Rb.transform.SetPositionAndRotation(Vector3.Lerp(p.FromPos, want, f),
                    Quaternion.Slerp(p.FromRot, wantRot, f));
                if (f < 1f) return false;

                // The joint needs a non-kinematic body, so the mag ends up non-kinematic even if
                // it started kinematic.
                p.Rb.isKinematic = p.WasKinematic;
                if (p.Rb.isKinematic) p.Rb.isKinematic = false;
                // Matching the hand's velocity keeps the mag from lagging or jolting at the moment
                // the joint takes over.
                p.Rb.velocity = p.Hand.rb != null ? p.Hand.rb.velocity : Vector3.zero;
                p.Rb.angularVelocity = Vector3.zero;
                var joint = p.Rb.gameObject.AddComponent<FixedJoint>();
                joint.connectedBody = p.Hand.rb;
                joint.enableCollision = false;
                // A break force and torque of 5000 let a hard enough pull tear the mag out of the
                // hand.
                joint.breakForce = 5000f;
                joint.breakTorque = 5000f;
                p.Joint = joint;
                Buzz(p.Left, 0.6f, 0.05f);
                return false;
            }

            // Once the old mag itself is back in a well, it stops riding.
            if (p.Mag != null && p.Mag.isMagazineInserted)
            {
                Release(p);
                return true;
            }
            try
            {
                // A hand grabbing the mag through its own grip takes over, so the ride ends.
                if (p.Mag != null && p.Mag.grip != null && p.Mag.grip.HasAttachedHands())
                {
                    Release(p);
                    return true;
                }
            }
            catch
            {
            }
            // The first 0.25 s ignore the grip so the palm is not dropped right after it begins.
            if (Time.time - p.Since > 0.25f && !GripHeld(p.Left, p.Hand))
            {
                Release(p);
                return true;
            }

            // The old mag is handed over as a grab only after the fresh mag is in or gone and the
            // hand is empty.
            if ((p.Fresh == null || p.Fresh.isMagazineInserted) && KeepAfterInsert.Value
                && p.Hand.m_CurrentAttachedGO == null && p.Mag != null && p.Mag.grip != null)
            {
                Release(p);
                if (ForceGrab(p.Hand, p.Mag.grip)) Buzz(p.Left, 0.5f, 0.05f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty hand with its grip held close to the magwell or to the dropped mag grabs it.
        /// </summary>
        private static void TryCatch(Magazine mag, Vector3 well)
        {
            if (mag.grip == null) return;
            foreach (var pair in new[] {(BoneLib.Player.LeftHand, true), (BoneLib.Player.RightHand, false)})
            {
                var h = pair.Item1;
                var left = pair.Item2;
                if (h == null || h.m_CurrentAttachedGO != null || !GripHeld(left, h)) continue;
                var palm = h.palmPositionTransform != null ? h.palmPositionTransform.position : h.transform.position;
                // The hand catches if its palm is within 0.22 m of the well or 0.18 m of the mag;
                // only the first qualifying hand, left before right, tries.
                if (Vector3.Distance(palm, well) > 0.22f && Vector3.Distance(palm, mag.transform.position) > 0.18f) continue;
                if (ForceGrab(h, mag.grip)) Buzz(left, 0.5f, 0.05f);
                return;
            }
        }

        /// <summary>
        /// Makes an empty hand take hold of the grip directly.
        /// </summary>
        private static bool ForceGrab(Hand hand, Grip grip)
        {
            try
            {
                if (hand == null || grip == null || hand.m_CurrentAttachedGO != null) return false;
                // GrabLock is cleared before the hover and confirm calls that force the grab.
                hand.GrabLock = false;
                grip.OnHandHoverBegin(hand, true);
                grip.OnGrabConfirm(hand, true);
                // Success is judged by whether the hand now holds something, not by the calls
                // themselves.
                return hand.m_CurrentAttachedGO != null;
            }
            catch (System.Exception e)
            {
                Error(e);
                return false;
            }
        }

        private static void IgnoreAll(Palmed p, Collider mine, Il2CppArrayBase<Collider> others)
        {
            foreach (var other in others)
            {
                if (other == null || other == mine) continue;
                Physics.IgnoreCollision(mine, other, true);
                p.Ignored.Add((mine, other));
            }
        }

        private class Palmed
        {
            public Hand Hand;
            public bool Left;
            public Rigidbody Rb;
            public FixedJoint Joint;
            public Magazine Mag;
            public Magazine Fresh;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public Vector3 FromPos;
            public Quaternion FromRot;
            public bool WasKinematic;
            public float Since;
            public readonly List<(Collider, Collider)> Ignored = new List<(Collider, Collider)>();
        }

        private static void Release(Palmed p)
        {
            if (p.Joint != null) Object.Destroy(p.Joint);
            p.Joint = null;
            // Kinematic is cleared only when the mag was not kinematic before palming.
            if (p.Rb != null && p.Rb.isKinematic && !p.WasKinematic) p.Rb.isKinematic = false;
            foreach (var (mine, other) in p.Ignored)
            {
                _restore.Add((mine, other, Time.time + 0.6f));
            }
            p.Ignored.Clear();
        }

        private static void ReleaseAll()
        {
            foreach (var p in _palmed) Release(p);
            _palmed.Clear();
        }

        /// <summary>
        /// Reads the controller's grip, falling back to whether the hand holds something.
        /// </summary>
        private static bool GripHeld(bool left, Hand hand)
        {
            try
            {
                var dev = InputDevices.GetDeviceAtXRNode(left ? XRNode.LeftHand : XRNode.RightHand);
                if (dev.isValid && dev.TryGetFeatureValue(CommonUsages.grip, out float g))
                {
                    // Analog grip counts as held above 0.35.
                    return g > 0.35f;
                }
            }
            catch
            {
            }
            try
            {
                var ctr = left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
                if (ctr != null) return !ctr.isBelowGripThreshold;
            }
            catch
            {
            }
            // When no input can be read, holding something stands in for a held grip.
            return hand.m_CurrentAttachedGO != null;
        }

        private static void Buzz(bool left, float strength, float seconds)
        {
            try
            {
                var dev = InputDevices.GetDeviceAtXRNode(left ? XRNode.LeftHand : XRNode.RightHand);
                if (dev.isValid) dev.SendHapticImpulse(0, strength, seconds);
            }
            catch
            {
            }
        }

        private static void Error(System.Exception e)
        {
            // Errors are logged at most once every 10 s to keep a per-frame fault from flooding
            // the log.
            if (Time.time < _nextError) return;
            _nextError = Time.time + 10f;
            Log.Warning("Mag palming: " + e.Message);
        }
    }
}
