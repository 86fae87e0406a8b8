/*
 * Records the position, aim and firing state of each installation into a Timeline recording, and
 * rebuilds them as replay ghosts on playback. CramTimeline.Tick is called with whether any
 * installation exists. During a recording it attaches a single CramRecorder at the current
 * playhead. Register first maps RecorderId to CramRecorder in a private registry dictionary found
 * by reflection. The recorder fills per-key frame lists in Capture and saves and loads them
 * through GetSize, WriteToStream and ReadFromStream. In Playback it samples those lists to spawn,
 * move or remove ghosts listed in CramMod.Replays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Timeline;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;

namespace Cram
{
	// ------------------------------------------------------------------
	// TIMELINE INTEGRATION (replay feature)
	//
	// While the Timeline mod records a level, every installation's position,
	// aim and firing state is recorded, so playback shows the guns tracking
	// their targets. The recorder is registered lazily, only once Timeline is
	// actually recording and at least one installation exists.
	// ------------------------------------------------------------------

	// Watches Timeline's recording state and adds a CramRecorder at the
	// current playhead as soon as a recording is running.
	internal static class CramTimeline
	{
		internal const byte RecorderId = 237;

		private static bool _wasRecording;
		private static CramRecorder _current;

		internal static void Register()
		{
			// If the field is missing or has another type, dict ends up null and registration is
			// skipped without error.
			var dict = typeof(SerializableRegistry)
				.GetField("recorderTypeRegistry",
					System.Reflection.BindingFlags.NonPublic |
					System.Reflection.BindingFlags.Static)
				?.GetValue(null) as Dictionary<byte, Type>;
			if (dict != null)
			{
				// The indexer overwrites any earlier entry, so calling Register on every new
				// recording is harmless.
				dict[RecorderId] = typeof(CramRecorder);
			}
		}

		internal static void Tick(bool anyCram)
		{
			if (!WorldPlayer.recording)
			{
				// Dropping the reference when recording stops means the next recording gets a
				// fresh recorder.
				_current = null;
				_wasRecording = false;
				return;
			}

			if (!_wasRecording) _current = null;
			_wasRecording = true;

			// If a recording starts with no installations, the recorder is added on the first tick
			// where anyCram becomes true.
			if (_current != null || !anyCram) return;
			var player = TimelineMainClass.timelineHolder != null
				? TimelineMainClass.timelineHolder.worldPlayer
				: WorldPlayer.Instance;
			if (player == null) return;

			Register();
			var rec = new CramRecorder();
			rec.OnInitializedRecording(null);
			rec.recording = true;
			rec.initTime = WorldPlayer.playHead;
			player.AddRecorderToRecord(rec);
			_current = rec;
		}
	}

	// Records each installation's pose at 15 Hz while Timeline is recording.
	// On playback: creates a replay ghost per installation and interpolates
	// the yaw/pitch between recorded frames.
	public class CramRecorder : ObjectRecorder
	{
		public override byte SerializeableID => CramTimeline.RecorderId;

		public override string GetName() => "C-RAM";

		private struct Frame
		{
			public float Time;
			public Vector3 Pos;
			public float BaseYaw;
			public float Yaw;
			public float Pitch;
			public bool Firing;
		}

		/// <summary>
		/// Frames are appended in capture order, so each list is sorted by time; Sample's binary
		/// search relies on this.
		/// </summary>
		private readonly Dictionary<int, List<Frame>> _tracks = new Dictionary<int, List<Frame>>();
		private readonly Dictionary<int, Cram> _ghosts = new Dictionary<int, Cram>();
		/// <summary>
		/// MinValue lets the first Capture call pass the rate limit.
		/// </summary>
		private float _lastCapture = float.MinValue;

		public override void OnInitializedRecording(UnityEngine.Object obj)
		{
			_tracks.Clear();
		}

		public override void Capture(float time)
		{
			// The limit is 1/15 s. Example: after a capture at 0.00, a call at 0.05 is skipped and
			// one at 0.07 is stored.
			if (time - _lastCapture < 1f / 15f) return;
			_lastCapture = time;
			foreach (var kv in CramMod.Crams)
			{
				var cram = kv.Value;
				if (cram.Root == null) continue;
				List<Frame> list;
				if (!_tracks.TryGetValue(cram.Key, out list))
				{
					_tracks[cram.Key] = list = new List<Frame>();
				}
				list.Add(new Frame
				{
					Time = time,
					Pos = cram.Pos, BaseYaw = cram.BaseYaw,
					Yaw = cram.Yaw, Pitch = cram.Pitch,
					Firing = cram.Firing,
				});
			}
		}

		public override void OnRecordingCompleted() { }

		public override void OnInitializedPlayback() { }

		public override void Playback(float time)
		{
			foreach (var kv in _tracks)
			{
				Cram ghost;
				_ghosts.TryGetValue(kv.Key, out ghost);

				Frame f;
				if (_hidden || !Sample(kv.Value, time, out f))
				{
					if (ghost != null)
					{
						CramMod.Replays.Remove(ghost);
						ghost.Destroy();
						_ghosts.Remove(kv.Key);
					}
					continue;
				}

				// The ghost is rebuilt only when it is missing, destroyed, or more than 0.1 m away
				// (sqrMagnitude 0.01). Otherwise only its aim changes.
				if (ghost == null || ghost.Root == null ||
					(ghost.Pos - f.Pos).sqrMagnitude > 0.01f)
				{
					if (ghost != null)
					{
						CramMod.Replays.Remove(ghost);
						ghost.Destroy();
					}
					// Only the key's low byte is passed; for example, key 300 becomes 44.
					ghost = Cram.Create(Cram.Kind.Replay, 255, (byte)(kv.Key & 0xFF),
						f.Pos, f.BaseYaw);
					// Setting the current angles directly starts a new ghost at the recorded aim
					// instead of swinging there.
					ghost.Yaw = f.Yaw;
					ghost.Pitch = f.Pitch;
					_ghosts[kv.Key] = ghost;
					CramMod.Replays.Add(ghost);
				}

				ghost.AimYaw = f.Yaw;
				ghost.AimPitch = f.Pitch;
				ghost.Firing = f.Firing;
			}
		}

		// Interpolated aim between the two frames around `time`; false outside
		// the recorded span.
		private static bool Sample(List<Frame> list, float time, out Frame f)
		{
			f = default(Frame);
			if (list.Count == 0) return false;
			// The 0.2 s allowance keeps the last frame shown briefly after the final capture.
			if (time < list[0].Time || time > list[list.Count - 1].Time + 0.2f) return false;

			// Binary search for the last frame at or before `time`.
			int i0 = 0;
			int i1 = list.Count - 1;
			while (i0 < i1)
			{
				// Rounding mid up guarantees progress when i0 = mid. Example: times 0, 0.1, 0.2 at
				// time 0.15 give mid 1 (i0=1), then mid 2 (i1=1). So i0=1, j1=2 and u=0.5.
				int mid = (i0 + i1 + 1) / 2;
				if (list[mid].Time <= time) i0 = mid;
				else i1 = mid - 1;
			}
			int j1 = Mathf.Min(i0 + 1, list.Count - 1);
			float u = (j1 == i0) ? 0f
				: Mathf.InverseLerp(list[i0].Time, list[j1].Time, time);

			f = list[i0];  // position/state of the earlier frame
			// LerpAngle takes the short way around the wrap, so yaw from 350 to 10 passes through
			// 0. Pitch uses a plain Lerp.
			f.Yaw = Mathf.LerpAngle(list[i0].Yaw, list[j1].Yaw, u);
			f.Pitch = Mathf.Lerp(list[i0].Pitch, list[j1].Pitch, u);
			return true;
		}

		public override void OnPlaybackCompleted()
		{
			foreach (var kv in _ghosts)
			{
				CramMod.Replays.Remove(kv.Value);
				kv.Value.Destroy();
			}
			_ghosts.Clear();
		}

		public override void OnHide(bool hide)
		{
			_hidden = hide;
			// While hidden, Playback destroys any ghost and does not create new ones.
			if (hide) OnPlaybackCompleted();
		}
		private bool _hidden;

		public override int GetSize()
		{
			int n = base.GetSize() + 4;  // ObjectRecorder's part + track count
			// Each track adds 8 bytes (key and count) plus 29 bytes per frame, matching
			// WriteToStream. Two tracks of 10 frames add 4 + 2×298 = 600 bytes.
			foreach (var kv in _tracks) n += 8 + kv.Value.Count * (4 + 12 + 4 + 4 + 4 + 1);
			return n;
		}

		public override void WriteToStream(BinaryStream s)
		{
			base.WriteToStream(s);
			s.WriteInt32(_tracks.Count);
			foreach (var kv in _tracks)
			{
				s.WriteInt32(kv.Key);
				s.WriteInt32(kv.Value.Count);
				foreach (var f in kv.Value)
				{
					s.WriteSingle(f.Time);
					s.WriteVector3(f.Pos);
					s.WriteSingle(f.BaseYaw);
					s.WriteSingle(f.Yaw);
					s.WriteSingle(f.Pitch);
					s.WriteByte(f.Firing ? (byte)1 : (byte)0);
				}
			}
		}

		public override void ReadFromStream(BinaryStream s)
		{
			base.ReadFromStream(s);
			// Fields are read in exactly the order WriteToStream writes them, and any earlier
			// tracks are replaced.
			_tracks.Clear();
			int tracks = s.ReadInt32();
			for (int t = 0; t < tracks; t++)
			{
				int key = s.ReadInt32();
				int count = s.ReadInt32();
				var list = new List<Frame>(count);
				for (int i = 0; i < count; i++)
				{
					list.Add(new Frame
					{
						Time = s.ReadSingle(),
						Pos = s.ReadVector3(),
						BaseYaw = s.ReadSingle(),
						Yaw = s.ReadSingle(),
						Pitch = s.ReadSingle(),
						Firing = s.ReadByte() != 0,
					});
				}
				_tracks[key] = list;
			}
		}
	}
}
