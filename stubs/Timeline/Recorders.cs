// Stand-in for the Timeline mod: recorders (the base mods derive from, the player rig, world entities, guns) and gun events.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Timeline.Helpers;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording.Events.BuiltIn;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Timeline.WorldRecording.Recorders
{
    // One recorded thing. WorldPlayer calls Capture(playHead) each frame while recording, and on playback a copy
    // rebuilt from the saved bytes gets OnInitializedPlayback, then Playback(playHead) each frame.
    public abstract class ObjectRecorder
    {
        public ushort recorderID;
        public float initTime;
        public bool recording;
        public bool initialized;

        public abstract byte SerializeableID { get; }
        public abstract string GetName();
        public virtual void OnInitializedRecording(Object obj) { }
        public virtual void Capture(float time) { }
        public virtual void OnRecordingCompleted() { }
        public virtual void OnInitializedPlayback() { }
        public virtual void Playback(float time) { }
        public virtual void OnPlaybackCompleted() { }
        public virtual void OnHide(bool hide) { }

        public virtual int GetSize() => 2 + 4;
        public virtual void WriteToStream(BinaryStream s) { s.WriteUInt16(recorderID); s.WriteSingle(initTime); }
        public virtual void ReadFromStream(BinaryStream s) { recorderID = s.ReadUInt16(); initTime = s.ReadSingle(); }
    }

    // The player's rig: body (under the head, on the rig's floor, facing the head's yaw), head and hands.
    // Playback shows a humanoid avatar moving along the recorded poses.
    public class RigmanagerRecorder : ObjectRecorder
    {
        internal const byte Id = 1;
        public Avatar currentPlaybackAvatar;
        readonly PoseTrack _track = new PoseTrack(4);
        RigManager _rig;

        public override byte SerializeableID => Id;
        public override string GetName() => "Player";

        public override void OnInitializedRecording(Object obj) { _rig = obj as RigManager; _track.Clear(); }

        public override void Capture(float time)
        {
            var pr = _rig != null ? _rig.physicsRig : null;
            var head = pr != null ? pr.m_head : null;
            if (head == null) return;
            var hp = head.position;
            _track.Frame(time);
            _track.Pose(new Vector3(hp.x, _rig.transform.position.y, hp.z), Quaternion.Euler(0f, head.eulerAngles.y, 0f));
            _track.Pose(head);
            _track.Pose(pr.leftHand != null ? pr.leftHand.transform : head);
            _track.Pose(pr.rightHand != null ? pr.rightHand.transform : head);
        }

        public override void OnInitializedPlayback()
        {
            if (currentPlaybackAvatar == null) currentPlaybackAvatar = BuildAvatar("[Timeline] Clone " + recorderID);
            currentPlaybackAvatar.gameObject.SetActive(false);
        }

        // The clone: a humanoid avatar of its own, as the game builds one.
        static Avatar BuildAvatar(string name) => Il2CppSLZ.VRMK.Humanoid.Build(null, name: name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Playback(float time)
        {
            var a = currentPlaybackAvatar;
            if (a == null) return;
            bool on = _track.Seek(time);
            a.gameObject.SetActive(on);
            if (!on) return;
            _track.Apply(0, a.transform);
            var anim = a.animator;
            if (anim == null) return;
            _track.Apply(1, anim.GetBoneTransform(HumanBodyBones.Head));
            _track.Apply(2, anim.GetBoneTransform(HumanBodyBones.LeftHand));
            _track.Apply(3, anim.GetBoneTransform(HumanBodyBones.RightHand));
        }

        public override void OnPlaybackCompleted()
        {
            if (currentPlaybackAvatar != null) Object.Destroy(currentPlaybackAvatar.gameObject);
            currentPlaybackAvatar = null;
        }

        public override int GetSize() => base.GetSize() + _track.Size;
        public override void WriteToStream(BinaryStream s) { base.WriteToStream(s); _track.Write(s); }
        public override void ReadFromStream(BinaryStream s) { base.ReadFromStream(s); _track.Read(s); }
    }

    // A world entity's root pose. Playback drives a kinematic copy of the entity, made from the live one.
    public class MarrowEntityRecorder : ObjectRecorder
    {
        internal const byte Id = 2;
        static readonly Dictionary<MarrowEntity, MarrowEntityRecorder> _cache
            = new Dictionary<MarrowEntity, MarrowEntityRecorder>(ReferenceEqualityComparer.Instance);

        public MarrowEntity recordedEntity;
        public MarrowEntity playbackEntity;
        public GameObject playbackObject;
        readonly PoseTrack _track = new PoseTrack(1);
        int _source;

        public override byte SerializeableID => Id;
        public override string GetName() => "Entity " + _source;

        // The recorder of an entity being recorded, or of a playback copy.
        public static MarrowEntityRecorder TryGetRecorderFromCache(MarrowEntity entity)
            => !ReferenceEquals(entity, null) && _cache.TryGetValue(entity, out var r) ? r : null;

        static void Forget(MarrowEntity e, MarrowEntityRecorder r)
        {
            if (TryGetRecorderFromCache(e) == r) _cache.Remove(e);
        }

        public override void OnInitializedRecording(Object obj)
        {
            recordedEntity = obj as MarrowEntity;
            _track.Clear();
            if (recordedEntity == null) return;
            _source = recordedEntity.GetInstanceID();
            _cache[recordedEntity] = this;
        }

        public override void Capture(float time)
        {
            if (recordedEntity == null) return;
            _track.Frame(time);
            _track.Pose(recordedEntity.transform);
        }

        public override void OnRecordingCompleted() => Forget(recordedEntity, this);

        public override void OnInitializedPlayback()
        {
            if (playbackObject != null) return;
            MarrowEntity source = null;
            foreach (var e in Object.FindObjectsOfType<MarrowEntity>())
                if (e.GetInstanceID() == _source) source = e;
            if (source == null) { WorldPlayer.Log.Warning($"{GetName()}: the recorded entity is gone, nothing to replay"); return; }
            playbackEntity = Object.Instantiate(source);
            playbackObject = playbackEntity.gameObject;
            playbackObject.name = source.name + " [Timeline]";
            foreach (var rb in playbackObject.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
            playbackObject.SetActive(false);
            _cache[playbackEntity] = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Playback(float time)
        {
            if (playbackObject == null) return;
            bool on = _track.Seek(time);
            playbackObject.SetActive(on);
            if (on) _track.Apply(0, playbackObject.transform);
        }

        public override void OnPlaybackCompleted()
        {
            Forget(playbackEntity, this);
            if (playbackObject != null) Object.Destroy(playbackObject);
            playbackObject = null;
            playbackEntity = null;
        }

        public override int GetSize() => base.GetSize() + 4 + _track.Size;
        public override void WriteToStream(BinaryStream s) { base.WriteToStream(s); s.WriteInt32(_source); _track.Write(s); }
        public override void ReadFromStream(BinaryStream s) { base.ReadFromStream(s); _source = s.ReadInt32(); _track.Read(s); }
    }

    // An entity with a gun: also its shots (BoneLib's post-fire hook), replayed as GunEvents on the copy.
    public class GunRecorder : MarrowEntityRecorder
    {
        internal new const byte Id = 3;
        readonly List<GunEvent> _shots = new List<GunEvent>();
        float _last;

        public override byte SerializeableID => Id;
        public override string GetName() => "Gun " + base.GetName();

        public static bool TryGetRecorderFromCache(Gun gun, out GunRecorder recorder)
        {
            recorder = gun != null ? TryGetRecorderFromCache(gun.GetComponentInParent<MarrowEntity>()) as GunRecorder : null;
            return recorder != null;
        }

        internal static void OnFired(Gun gun)
        {
            if (WorldPlayer.recording && TryGetRecorderFromCache(gun, out var r) && r.recording)
                r._shots.Add(new GunEvent { time = WorldPlayer.playHead });
        }

        internal Gun PlaybackGun => playbackObject != null ? playbackObject.GetComponentInChildren<Gun>() : null;

        public override void OnInitializedPlayback() { base.OnInitializedPlayback(); _last = -0.001f; }

        // Shots in (last, now] fire once; a rewind or a jump of a second or more fires none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Playback(float time)
        {
            base.Playback(time);
            if (time >= _last && time - _last < 1f)
                foreach (var e in _shots)
                    if (e.time > _last && e.time <= time) e.RunEvent(this);
            _last = time;
        }

        // The shot's sound on the playback copy.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayGunSFX()
        {
            var sfx = playbackObject != null ? playbackObject.GetComponentInChildren<GunSFX>() : null;
            if (sfx != null) sfx.GunShot();
        }

        public override int GetSize() => base.GetSize() + 4 + _shots.Count * 4;
        public override void WriteToStream(BinaryStream s)
        {
            base.WriteToStream(s);
            s.WriteInt32(_shots.Count);
            foreach (var e in _shots) s.WriteSingle(e.time);
        }
        public override void ReadFromStream(BinaryStream s)
        {
            base.ReadFromStream(s);
            _shots.Clear();
            for (int i = s.ReadInt32(); i > 0; i--) _shots.Add(new GunEvent { time = s.ReadSingle() });
        }
    }

    public class ATVRecorder : MarrowEntityRecorder { }
}

namespace Timeline.WorldRecording.Events.BuiltIn
{
    // A recorded shot: on playback the recorder's playback gun fires, or with no round chambered just sounds.
    public class GunEvent
    {
        public float time;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunEvent(Recorders.ObjectRecorder recorder)
        {
            if (!(recorder is Recorders.GunRecorder g)) return;
            var gun = g.PlaybackGun;
            if (gun == null) return;
            if (gun.cartridgeState == Gun.CartridgeStates.UNSPENT) gun.Fire();
            else g.PlayGunSFX();
        }
    }
}
