// Stand-in for BoneLib (the game's modding library): the player's rig, game hooks and helpers.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.Audio;
using Avatar = Il2CppSLZ.VRMK.Avatar;

[assembly: MelonLoader.MelonInfo(typeof(BoneLib.BoneLibMod), "BoneLib", "3.2.0", "BoneLib")]

namespace BoneLib
{
    public class BoneLibMod : MelonLoader.MelonMod { }

    public struct LevelInfo
    {
        public string title;
        public string barcode;
    }

    public static class Player
    {
        // The host sets the rig when it loads a level.
        public static RigManager RigManager { get; internal set; }
        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
        public static RemapRig RemapRig => RigManager?.remapHeptaRig;
        public static OpenControllerRig ControllerRig => RigManager?.ControllerRig;
        public static Il2CppSLZ.Bonelab.UIRig UIRig => RigManager?.uiRig;
        public static Transform Head => RigManager?.physicsRig?.m_head;
        public static Hand LeftHand => RigManager?.physicsRig?.leftHand;
        public static Hand RightHand => RigManager?.physicsRig?.rightHand;
        public static BaseController LeftController => RigManager?.ControllerRig?.leftController;
        public static BaseController RightController => RigManager?.ControllerRig?.rightController;
        public static bool HandsExist => LeftHand != null && RightHand != null;
    }

    public static class Hooking
    {
        // The game's own grab and death events reach BoneLib's hooks.
        static Hooking()
        {
            Grip.Attached += GripAttached;
            Grip.Detached += GripDetached;
            Health.Died += h => { var rm = h.GetComponentInParent<RigManager>(); if (rm != null && rm == Player.RigManager) PlayerDeath(rm); };
        }

        public static event Action<LevelInfo> OnLevelLoading;
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<Gun> OnPostFireGun;
        public static event Action<RigManager> OnPlayerDeath;
        public static event Action<Avatar> OnSwitchAvatarPostfix;
        public static event Action<Grip, Hand> OnGripAttached;
        public static event Action<Grip, Hand> OnGripDetached;

        // Each handler runs on its own: one that throws is logged and the rest still run.
        static void Safe(Delegate hooks, params object[] args)
        {
            if (hooks == null) return;
            foreach (var d in hooks.GetInvocationList())
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { MelonLoader.MelonLogger.Error("BoneLib hook failed: " + e.InnerException); }
        }

        internal static void LevelLoading(LevelInfo info) => Safe(OnLevelLoading, info);
        internal static void LevelLoaded(LevelInfo info) => Safe(OnLevelLoaded, info);
        internal static void LevelUnloaded() => Safe(OnLevelUnloaded);
        internal static void PostFireGun(Gun gun) => Safe(OnPostFireGun, gun);
        internal static void PlayerDeath(RigManager rm) => Safe(OnPlayerDeath, rm);
        internal static void SwitchAvatar(Avatar avatar) => Safe(OnSwitchAvatarPostfix, avatar);
        internal static void GripAttached(Grip grip, Hand hand) => Safe(OnGripAttached, grip, hand);
        internal static void GripDetached(Grip grip, Hand hand) => Safe(OnGripDetached, grip, hand);
    }

    public static class HelperMethods
    {
        public static bool IsAndroid() => Application.platform == RuntimePlatform.Android;

        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy = false,
            Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
            => SpawnCrate(new SpawnableCrateReference(barcode), position, rotation, scale, ignorePolicy, spawnAction, despawnAction);

        public static void SpawnCrate(SpawnableCrateReference crateReference, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy = false,
            Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
        {
            // ignorePolicy is never read here, and spawnAction runs before this call returns. In
            // BoneLib the spawn goes through the game's spawner, and the callback comes once that
            // spawn finishes.
            var go = AssetWarehouse.Spawn(crateReference.Barcode.ID, position, rotation);
            if (go == null) return;
            go.transform.localScale = scale;
            var poolee = go.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (poolee != null && despawnAction != null) poolee.OnDespawn = despawnAction;
            spawnAction?.Invoke(go);
        }
    }

    public static class Audio
    {
        /// <summary>
        /// These are new mixer groups that only carry the game's names and route nowhere. BoneLib
        /// takes these groups from the game's own audio mixer.
        /// </summary>
        public static AudioMixerGroup HardInteraction { get; } = new AudioMixerGroup { name = "HardInteraction" };
        public static AudioMixerGroup Gunshot { get; } = new AudioMixerGroup { name = "Gunshot" };
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public string Text;
        public NotificationText(string text) { Text = text; }
        public static implicit operator NotificationText(string text) => new NotificationText(text);
        public override string ToString() => Text;
    }

    public class Notification
    {
        public NotificationText Title;
        public NotificationText Message;
        public float PopupLength = 2f;
        public bool ShowTitleOnPopup;
        public NotificationType Type;
    }

    public static class Notifier
    {
        static readonly MelonLoader.MelonLogger.Instance _log = new MelonLoader.MelonLogger.Instance("Notification");
        /// <summary>
        /// This only logs the title and message. BoneLib shows an in-game popup, and here
        /// PopupLength and Type have no effect.
        /// </summary>
        public static void Send(Notification n) => _log.Msg((n.ShowTitleOnPopup ? n.Title + ": " : "") + n.Message);
    }
}
