// Stand-in for the game (the start): a pistol and its magazines as crates spawn them, held in the player's hands.
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Host
{
    internal static partial class World
    {
        internal const string PistolBarcode = "Host.Spawnable.Pistol", MagazineBarcode = "Host.Spawnable.PistolMagazine";
        const string Platform = "9mm";
        const int Rounds = 15;

        static World()
        {
            // Crates here map a barcode to a builder method. In the game, crates come from the
            // pallets the asset warehouse loads.
            AssetWarehouse.Crates[PistolBarcode] = MakePistol;
            AssetWarehouse.Crates[MagazineBarcode] = MakeMagazine;
            AssetWarehouse.Crates[NpcBarcode] = MakeNpc;
        }

        // A pistol in the hand, a full magazine in it and a round chambered.
        internal static Gun GiveGun(Hand hand)
        {
            // Spawn hands back the built object at once, so the magazine can be seated in the same
            // call. The game's spawning finishes asynchronously.
            var gun = AssetWarehouse.Spawn(PistolBarcode, Palm(hand).position, Palm(hand).rotation).GetComponent<Gun>();
            var mag = AssetWarehouse.Spawn(MagazineBarcode, gun.ammoSocket.transform.position, gun.transform.rotation).GetComponent<Magazine>();
            mag.magazinePlug.ForceInSocket(gun.ammoSocket);
            gun.Charge();
            Hold(hand, gun.triggerGrip);
            return gun;
        }

        // A full magazine for the gun (its socket's platform) in the hand.
        internal static Magazine GiveMagazine(Hand hand, Gun forGun)
        {
            var mag = AssetWarehouse.Spawn(MagazineBarcode, Palm(hand).position, Palm(hand).rotation).GetComponent<Magazine>();
            if (forGun != null && forGun.ammoSocket != null) mag.magazineState.magazineData.platform = forGun.ammoSocket.platform;
            Hold(hand, mag.grip);
            return mag;
        }

        // The trigger pulled once: true when a shot went out, which BoneLib then reports.
        internal static bool PullTrigger(Gun gun)
        {
            if (gun == null) return false;
            int before = gun.ShotsFired;
            gun.Fire();
            if (gun.ShotsFired <= before) return false;
            // The host raises OnPostFireGun itself, and only when ShotsFired rose. BoneLib raises
            // it from a patch on the game's Gun.Fire.
            Hooking.PostFireGun(gun);
            return true;
        }

        static Transform Palm(Hand hand) => hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;

        // Whatever the hand held is let go, then it grabs the grip.
        static void Hold(Hand hand, Grip grip)
        {
            var held = hand.AttachedReceiver;
            if (held != null) held.ForceDetach(hand);
            grip.OnGrabConfirm(hand, true);
        }

        static GameObject MakePistol(Vector3 at, Quaternion rotation)
        {
            var go = new GameObject("Pistol");
            go.transform.SetPositionAndRotation(at, rotation);
            var host = go.AddComponent<InteractableHost>();
            host.Rb = Kinematic(go, 1.1f);
            host.Rb.useGravity = true;
            Box(go.transform, new Vector3(0f, 0.02f, 0.03f), new Vector3(0.035f, 0.05f, 0.2f));
            var gun = go.AddComponent<Gun>();
            gun.host = host;
            gun.entity = go.AddComponent<MarrowEntity>();
            go.AddComponent<GunSFX>();
            gun.triggerGrip = GripAt(go.transform, "TriggerGrip", new Vector3(0f, -0.05f, -0.04f), new Vector3(0.035f, 0.1f, 0.05f));
            gun.otherGrips.Add(GripAt(go.transform, "SlideGrip", new Vector3(0f, 0.035f, -0.02f), new Vector3(0.03f, 0.02f, 0.06f)));
            gun.firePointTransform = Child(go.transform, "FirePoint", new Vector3(0f, 0.03f, 0.14f));
            gun.shellSpawnTransform = Child(go.transform, "ShellSpawn", new Vector3(0.02f, 0.035f, 0.03f));
            gun.shellOrientationTransform = Child(go.transform, "ShellOrientation", new Vector3(0.02f, 0.035f, 0.03f));
            gun.shellOrientationTransform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            gun.chamberedCatridgeGameObject = Child(go.transform, "ChamberedCartridge", new Vector3(0f, 0.03f, 0.04f)).gameObject;
            gun.chamberedCaseGameObject = Child(go.transform, "ChamberedCase", new Vector3(0f, 0.03f, 0.04f)).gameObject;
            gun.nextCartridgeGameObject = Child(go.transform, "NextCartridge", new Vector3(0f, 0.01f, 0.03f)).gameObject;
            foreach (var shown in new[] { gun.chamberedCatridgeGameObject, gun.chamberedCaseGameObject, gun.nextCartridgeGameObject }) shown.SetActive(false);
            gun.ammoSocket = Part<AmmoSocket>(go.transform, "AmmoSocket", new Vector3(0f, -0.1f, -0.04f));
            gun.ammoSocket.gun = gun;
            gun.ammoSocket.platform = Platform;
            SetLayer(go.transform, DynamicLayer);
            return go;
        }

        static GameObject MakeMagazine(Vector3 at, Quaternion rotation)
        {
            var go = new GameObject("Magazine (pistol)");
            go.transform.SetPositionAndRotation(at, rotation);
            var host = go.AddComponent<InteractableHost>();
            host.Rb = Kinematic(go, 0.2f);
            Box(go.transform, Vector3.zero, new Vector3(0.025f, 0.11f, 0.035f));
            var mag = go.AddComponent<Magazine>();
            mag.interactableHost = host;
            mag.grip = GripAt(go.transform, "Grip", new Vector3(0f, -0.02f, 0f), new Vector3(0.03f, 0.07f, 0.04f));
            mag.magazinePlug = Part<AlignPlug>(go.transform, "Plug", Vector3.zero);
            mag.magazineState = new MagazineState { magazineData = new MagazineData { platform = Platform }, AmmoCount = Rounds };
            SetLayer(go.transform, DynamicLayer);
            return go;
        }

        static Grip GripAt(Transform parent, string name, Vector3 local, Vector3 size)
        {
            var grip = Part<Grip>(parent, name, local);
            Box(grip.transform, Vector3.zero, size);
            return grip;
        }

        static void Box(Transform t, Vector3 center, Vector3 size)
        {
            var box = t.gameObject.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }
    }
}
