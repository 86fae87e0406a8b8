/*
 * While the player's rig is ragdolled and alive, each physics step looks for a gun in one hand and
 * a magazine in the other. Once the magazine's plug has stayed close to and aligned with the gun's
 * ammo socket for a short hold, it forces the plug into the socket. OnFixedUpdate drives Tick,
 * which reads both hands through Held, rejects blocked or mismatched states, and checks the
 * geometry with Fits. The static _socket, _plug and _nearSince record which pair is in reach and
 * since when. Clear resets them on any failed check, on level load, on toggling the setting, and
 * after an insert or exception.
 */
namespace RagdollReload
{
    using System;
    using BoneLib;
    using Il2CppSLZ.Marrow;
    using MelonLoader;
    using UnityEngine;
    using Selvetor;

    public class RagdollReloadMod : SelvetorModule
    {
        /// <summary>
        /// Static so the static helpers can log; it is assigned in OnInitializeMelon.
        /// </summary>
        internal static MelonLogger.Instance Log;

        private static MelonPreferences_Category _prefs;
        internal static MelonPreferences_Entry<bool> Enabled;

        /// <summary>
        /// Fits compares against this value squared, 0.0144. A plug 0.10 m away (0.01) passes, and
        /// one 0.13 m away (0.0169) fails.
        /// </summary>
        private const float Reach = 0.12f;     // magazine plug to socket, in metres
        private const float MaxAngle = 65f;    // alignment limit, in degrees
        private const float Hold = 0.08f;      // in reach this long before inserting
        /// <summary>
        /// Minimum seconds between two forced inserts, measured in realtime.
        /// </summary>
        private const float Retry = 0.5f;

        private static AlignPlug _plug;
        private static AmmoSocket _socket;
        /// <summary>
        /// Realtime at which the current socket and plug pair first came into reach; Clear sets it
        /// to zero.
        /// </summary>
        private static float _nearSince;
        private static float _nextTry;
        private static float _nextWarning;

        public override string Name => "Ragdoll Reload";

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("SelvetorRagdollReload");
            Enabled = _prefs.CreateEntry("Enabled", true, "Magazines go into your gun while ragdolled");

            // Clearing here keeps a pair tracked in the previous level from carrying over.
            Hooking.OnLevelLoaded += _ => Clear();
        }

        public override void OnLateInitializeMelon()
        {
            var page = Selvetor.IxvaVel.Menu.CreatePage("Ragdoll Reload", new Color(0.6f, 1f, 0.6f), 0, true);
            page.CreateBool("Enabled", Color.white, Enabled.Value, v =>
            {
                Enabled.Value = v;
                _prefs.SaveToFile(false);
                // Tick is skipped while the setting is off and leaves _nearSince stale. Clearing
                // stops a re-enable from inserting at once with a hold that appears already
                // elapsed.
                Clear();
            });

            // This loop only logs a message and changes no state.
            foreach (var m in RegisteredMelons)
            {
                if (m.Info.Name == "Ragdoll Reload" && m.Info.Author == "SampleAuthor")
                    Log.Msg("SampleAuthor's Ragdoll Reload is installed too. It does the same thing; having both is fine.");
            }

            Log.Msg("Ragdoll Reload ready");
        }

        public override void OnFixedUpdate()
        {
            if (!Enabled.Value) return;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Clear();
                // Failures within 10 s of the last warning are still cleared but not logged.
                // Realtime keeps this spacing independent of timeScale.
                if (Time.realtimeSinceStartup < _nextWarning) return;
                _nextWarning = Time.realtimeSinceStartup + 10f;
                Log.Warning($"Magazine insert failed: {e.GetType().Name}: {e.Message}");
            }
        }

        // Insert the magazine held in one hand into the gun held in the other
        // while the player ragdolls.
        private static void Tick()
        {
            var rm = Player.RigManager;
            var pr = rm != null ? rm.physicsRig : null;
            // A timeScale of zero or less, or an occupied seat, ends tracking just like leaving
            // ragdoll or dying.
            if (pr == null || Time.timeScale <= 0f || rm.activeSeat != null || !Ragdolled(pr) || Dead(rm))
            {
                Clear();
                return;
            }

            Gun gun1; Magazine mag1;
            Held(pr.leftHand, rm, out gun1, out mag1);
            Gun gun2; Magazine mag2;
            Held(pr.rightHand, rm, out gun2, out mag2);

            // A gun in the left hand with a magazine in the right is checked first.
            Gun gun;
            Magazine mag;
            if (gun1 != null && mag2 != null)
            {
                gun = gun1; mag = mag2;
            }
            else if (gun2 != null && mag1 != null)
            {
                gun = gun2; mag = mag1;
            }
            else
            {
                Clear();
                return;
            }

            if (!gun.isActiveAndEnabled || !mag.isActiveAndEnabled)
            {
                Clear();
                return;
            }

            var socket = gun.ammoSocket;
            var plug = mag.magazinePlug;
            // The magazine data supplies the platform string that must match the socket's
            // platform.
            var magData = mag.magazineState != null ? mag.magazineState.magazineData : null;
            if (socket == null || plug == null || magData == null || !socket.isActiveAndEnabled || !plug.isActiveAndEnabled)
            {
                Clear();
                return;
            }
            if (socket.HasMagazine || socket.IsLocked || socket.LockedPlug != null)
            {
                Clear();
                return;
            }
            if (mag.isMagazineInserted || plug._isLocked || plug._isExitTransition)
            {
                Clear();
                return;
            }
            // A plug already entering a socket is only pursued when that socket is this gun's
            // socket.
            if (plug._isEnterTransition && (plug._lastSocket == null || plug._lastSocket.Pointer != socket.Pointer))
            {
                Clear();
                return;
            }

            var st = socket.transform;
            var pt = plug.transform;
            var d = pt.position - st.position;
            // The angle is between the full socket and plug rotations, so any twist or tilt beyond
            // 65 degrees fails.
            if (!Fits(socket.platform, magData.platform, d.sqrMagnitude, Quaternion.Angle(st.rotation, pt.rotation)))
            {
                Clear();
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Pointer compares the underlying native objects, so a new wrapper for the same socket
            // keeps the timer. Any change of pair restarts the hold.
            if (_socket == null || _plug == null || _socket.Pointer != socket.Pointer || _plug.Pointer != plug.Pointer)
            {
                _socket = socket;
                _plug = plug;
                _nearSince = now;
            }
            // Suppose the pair comes into reach at t=10.00. At 10.05 the elapsed 0.05 is under
            // 0.08, so it waits; at 10.09 it inserts if _nextTry has passed, and then sets
            // _nextTry to 10.59.
            if (now - _nearSince < Hold || now < _nextTry) return;

            _nextTry = now + Retry;
            plug.ForceInSocket(socket);
            Log.Msg("Magazine put into " + gun.name + " while ragdolled");
            // Clearing means a later insert needs a fresh hold.
            Clear();
        }

        // The rig counts as ragdolled when it is shut down, its torso is shut down,
        // or ball locomotion is off.
        private static bool Ragdolled(PhysicsRig pr)
        {
            if (pr.shutdown) return true;
            if (pr.torso != null && pr.torso.shutdown) return true;
            return !pr.ballLocoEnabled;
        }

        private static bool Dead(RigManager rm)
        {
            // Any exception while reading health counts as alive.
            try { return rm.health != null && rm.health.curr_Health <= 0f; }
            catch { return false; }
        }

        // True when both ends are tagged for the same platform, the plug is within
        // reach, and the two are aligned.
        private static bool Fits(string socketPlatform, string magPlatform, float sqrDistance, float angle)
        {
            // The platforms must be non-empty and equal under an ordinal, case-sensitive
            // comparison.
            if (string.IsNullOrEmpty(socketPlatform) || !string.Equals(socketPlatform, magPlatform)) return false;
            // NaN fails every ordered comparison, so it is rejected explicitly rather than
            // slipping past the range checks.
            if (float.IsNaN(sqrDistance) || float.IsInfinity(sqrDistance) || sqrDistance < 0f || sqrDistance > Reach * Reach) return false;
            if (float.IsNaN(angle) || float.IsInfinity(angle) || angle < 0f) return false;
            return angle <= MaxAngle;
        }

        private static void Held(Hand hand, RigManager rm, out Gun gun, out Magazine mag)
        {
            gun = null;
            mag = null;
            // Hands whose manager is not the player's rig yield nothing.
            if (hand == null || hand.manager == null || hand.manager.Pointer != rm.Pointer) return;

            InteractableHost host = null;
            var r = hand.AttachedReceiver;
            // The receiver's host is tried first; otherwise the nearest InteractableHost on the
            // attached object or its parents is used.
            if (r != null && r.Host != null) host = r.Host.TryCast<InteractableHost>();
            if (host == null && hand.m_CurrentAttachedGO != null) host = hand.m_CurrentAttachedGO.GetComponentInParent<InteractableHost>();
            if (host == null) return;

            gun = host.GetComponent<Gun>();
            if (gun == null) gun = host.GetComponentInChildren<Gun>();
            // A gun found in the children counts only when it belongs to this same host, so a
            // nested object with its own host is ignored.
            if (gun != null && (gun.host == null || gun.host.Pointer != host.Pointer)) gun = null;

            mag = host.GetComponent<Magazine>();
            if (mag == null) mag = host.GetComponentInChildren<Magazine>();
            // The same rule applies to magazines, and one host can yield both a gun and a
            // magazine.
            if (mag != null && (mag.interactableHost == null || mag.interactableHost.Pointer != host.Pointer)) mag = null;
        }

        /// <summary>
        /// _nextTry and _nextWarning are left alone, so their spacing survives a reset.
        /// </summary>
        private static void Clear()
        {
            _socket = null;
            _plug = null;
            _nearSince = 0f;
        }
    }
}
