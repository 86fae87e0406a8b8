// Stand-in for the game (Il2CppSLZ.Marrow): held items: grips, hosts, guns, magazines and their sockets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class InteractableHost : MonoBehaviour
    {
        public Rigidbody Rb;
        public bool IsAttached
        {
            get
            {
                foreach (var g in GetComponentsInChildren<Grip>()) if (g.Hands.Count > 0) return true;
                return false;
            }
        }
    }

    public class Grip : MonoBehaviour
    {
        internal readonly List<Hand> Hands = new List<Hand>();
        // BoneLib's hooks listen here.
        internal static event Action<Grip, Hand> Attached, Detached;

        public InteractableHost Host => GetComponentInParent<InteractableHost>();
        public bool HasAttachedHands() => Hands.Count > 0;

        public void OnHandHoverBegin(Hand hand, bool forceHover) { if (hand != null) hand.Hovered = this; }

        // The hand takes hold of this grip if it hovers it and is free to grab: the item comes to the palm.
        public void OnGrabConfirm(Hand hand, bool isInstant)
        {
            if (hand == null || hand.GrabLock || hand.m_CurrentAttachedGO != null || (!isInstant && hand.Hovered != this)) return;
            var host = Host;
            if (host != null && host.Rb != null) host.Rb.isKinematic = true;
            hand.m_CurrentAttachedGO = gameObject;
            hand.AttachedReceiver = this;
            hand.Hovered = null;
            Hands.Add(hand);
            FollowHand(hand);
            Attached?.Invoke(this, hand);
        }

        // A held item keeps this grip in the palm, turned with it.
        internal void FollowHand(Hand hand)
        {
            var item = Host != null ? Host.transform : transform;
            var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
            item.rotation = palm.rotation * Quaternion.Inverse(Quaternion.Inverse(item.rotation) * transform.rotation);
            item.position += palm.position - transform.position;
        }

        public void ForceDetach(Hand hand)
        {
            if (hand == null || !Hands.Remove(hand)) return;
            hand.m_CurrentAttachedGO = null;
            hand.AttachedReceiver = null;
            Detached?.Invoke(this, hand);
        }
    }

    public class GenericGrip : Grip { }

    public class AlignSocket : MonoBehaviour { }

    public class AmmoSocket : AlignSocket
    {
        public Gun gun;
        public string platform = "";
        public AlignPlug LockedPlug;
        public bool IsLocked => LockedPlug != null;
        public bool HasMagazine => LockedPlug != null;
    }

    public class AlignPlug : MonoBehaviour
    {
        public AlignSocket _lastSocket;
        public bool _isEnterTransition, _isExitTransition, _isLocked;

        // Seats the plug's magazine in the socket at once: it hangs in the well and the gun feeds from it.
        public void ForceInSocket(AlignSocket socket)
        {
            if (socket is not AmmoSocket ammo || ammo.LockedPlug != null) return;
            var mag = GetComponentInParent<Magazine>();
            _lastSocket = socket;
            _isEnterTransition = _isExitTransition = false;
            _isLocked = true;
            ammo.LockedPlug = this;
            if (mag == null) return;
            foreach (var h in mag.GetComponentsInChildren<Grip>()) foreach (var hand in h.Hands.ToArray()) h.ForceDetach(hand);
            var rb = mag.interactableHost != null ? mag.interactableHost.Rb : null;
            if (rb != null) rb.isKinematic = true;
            var root = mag.interactableHost != null ? mag.interactableHost.transform : mag.transform;
            root.SetParent(socket.transform, false);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            mag.isMagazineInserted = true;
            if (ammo.gun != null) ammo.gun.MagazineState = mag.magazineState;
        }
    }

    public class MagazineData
    {
        public string platform = "";
    }

    public class MagazineState
    {
        public MagazineData magazineData;
        public int AmmoCount;
    }

    public class Magazine : MonoBehaviour
    {
        public Grip grip;
        public InteractableHost interactableHost;
        public AlignPlug magazinePlug;
        public MagazineState magazineState;
        public bool isMagazineInserted;

        // Leaves the well: the magazine drops free and the gun no longer feeds from it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEject()
        {
            if (magazinePlug != null && magazinePlug._lastSocket is AmmoSocket socket && socket.LockedPlug == magazinePlug)
            {
                socket.LockedPlug = null;
                if (socket.gun != null && socket.gun.MagazineState == magazineState) socket.gun.MagazineState = null;
            }
            if (magazinePlug != null) { magazinePlug._isLocked = false; magazinePlug._isExitTransition = true; }
            isMagazineInserted = false;
            var root = interactableHost != null ? interactableHost.transform : transform;
            root.SetParent(null, true);
            if (interactableHost != null && interactableHost.Rb != null) interactableHost.Rb.isKinematic = false;
        }
    }

    public class Gun : MonoBehaviour
    {
        public enum FireMode { MANUAL, SEMIAUTOMATIC, AUTOMATIC }
        public enum SlideStates { RETURNED, PULLING, PULLED, RETURNING, LOCKED }
        public enum CartridgeStates { EMPTY, UNSPENT, SPENT }

        public InteractableHost host;
        public MarrowEntity entity;
        public Grip triggerGrip;
        public List<Grip> otherGrips = new List<Grip>();
        public AmmoSocket ammoSocket;
        public Transform firePointTransform, shellSpawnTransform, shellOrientationTransform;
        public GameObject chamberedCatridgeGameObject, chamberedCaseGameObject, nextCartridgeGameObject;
        public FireMode fireMode = FireMode.SEMIAUTOMATIC;
        public SlideStates slideState;
        public CartridgeStates cartridgeState;
        public float muzzleVelocity = 400f;
        public bool _isSlideGrabbed;
        public MagazineState MagazineState;
        float _slidePercent;
        // Shots that left the barrel; the host compares it around Fire() to know a shot went out.
        internal int ShotsFired;

        public int AmmoCount() => MagazineState != null ? MagazineState.AmmoCount : 0;

        // A chambered live round is spent and leaves the barrel; the slide cycles on its own, ejecting the case
        // and feeding the next round, or locks back on an empty magazine.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            if (cartridgeState != CartridgeStates.UNSPENT || slideState != SlideStates.RETURNED) return;
            cartridgeState = CartridgeStates.SPENT;
            ShotsFired++;
            var sfx = GetComponentInChildren<GunSFX>();
            if (sfx != null) sfx.GunShot();
            Eject();
            if (slideState != SlideStates.LOCKED) Feed();
        }

        public void Charge()
        {
            if (cartridgeState == CartridgeStates.UNSPENT || AmmoCount() <= 0) return;
            MagazineState.AmmoCount--;
            cartridgeState = CartridgeStates.UNSPENT;
            ShowChamber();
        }

        // The slide pulled all the way back by hand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteSlidePull() => Eject();

        // The slide let home by hand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteSlideReturn() => Feed();

        // Slide back: whatever is in the chamber is thrown out; an empty magazine holds the slide open.
        void Eject()
        {
            cartridgeState = CartridgeStates.EMPTY;
            _slidePercent = 1f;
            slideState = AmmoCount() <= 0 ? SlideStates.LOCKED : SlideStates.PULLED;
            ShowChamber();
        }

        // Slide home, stripping the next round into an empty chamber.
        void Feed()
        {
            _slidePercent = 0f;
            slideState = SlideStates.RETURNED;
            if (cartridgeState == CartridgeStates.EMPTY) Charge();
            ShowChamber();
        }

        public void SlideGrabbed() => _isSlideGrabbed = true;
        public void SlideGrabbedReleased() => _isSlideGrabbed = false;
        public void SlidePull() => CompleteSlidePull();
        public void SlideRelease() => CompleteSlideReturn();

        public void UpdateSlidePercentage(float percent)
        {
            float p = Mathf.Clamp01(percent);
            if (slideState != SlideStates.LOCKED)
                slideState = p >= 0.99f ? SlideStates.PULLED : p <= 0.01f ? SlideStates.RETURNED : p > _slidePercent ? SlideStates.PULLING : SlideStates.RETURNING;
            _slidePercent = p;
        }

        void ShowChamber()
        {
            if (chamberedCatridgeGameObject != null) chamberedCatridgeGameObject.SetActive(cartridgeState == CartridgeStates.UNSPENT);
            if (chamberedCaseGameObject != null) chamberedCaseGameObject.SetActive(cartridgeState == CartridgeStates.SPENT);
            if (nextCartridgeGameObject != null) nextCartridgeGameObject.SetActive(AmmoCount() > 0);
        }
    }

    // The gun's sounds: the shot plays when a round leaves.
    public class GunSFX : MonoBehaviour
    {
        internal int Shots;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GunShot() => Shots++;
    }

    public class StabSlash : MonoBehaviour { }
    public class Atv : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
        internal bool KeepWhenCulled;
        public void PreventDisableOnCull(bool prevent = true) => KeepWhenCulled = prevent;
    }
}
