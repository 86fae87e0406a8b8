using System.Collections.Generic;
using Heli;
using Grapple;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Nuke;

/// <summary>The extraction anchor: a bollard on a round foot with four carabiners hung round
/// the post and a line running up from its top towards the plane.
///
/// Squeeze grip on a carabiner to take it off the post; a lead line runs from the top of the
/// post to it while you hold it. Let go with the clip at your chest and you are clipped on
/// for extraction. Let go anywhere else and it springs back to the post; if it was your clip,
/// you are unclipped.</summary>
internal static class Anchor
{
   private const int Clips = 4;
   private const float LineUp = 40f;
   /// <summary>How close a palm has to be to a clip to take it.</summary>
   private const float Reach = 0.14f;
   /// <summary>How close a released clip has to be to the chest to clip on.</summary>
   private const float ToChest = 0.32f;

   private static readonly Transform[] _clips = new Transform[Clips];
   private static readonly Vector3[] _rest = new Vector3[Clips];
   private static readonly Vector3[] _pts = new Vector3[3];
   private static GameObject? _root;
   private static Hand? _hand;
   private static int _held = -1;
   private static int _mine = -1;
   private static int _frame = -1;
   private static RopeRenderer? _line;
   private static RopeRenderer? _lead;
   private static Mesh? _body;
   private static Mesh? _biner;
   private static AudioClip? _snap;

   /// <summary>Where the anchor stands - its base.</summary>
   internal static Vector3 Pos { get; private set; }

   /// <summary>Is an anchor standing?</summary>
   internal static bool Out => _root != null;

   /// <summary>Is the player clipped on for extraction?</summary>
   internal static bool Clipped { get; private set; }

   /// <summary>True while the anchor is shown as a playback prop: grabbing is disabled but the
   /// lines are still drawn.</summary>
   internal static bool Replayed { get; private set; }

   /// <summary>The top of the post, where the lines leave from.</summary>
   internal static Vector3 Top => Pos + Vector3.up * 0.8f;

   /// <summary>While set, no carabiner can be taken and neither line is drawn.</summary>
   internal static bool Snagged;

   private static AudioClip SnapClip()
   {
      // 6615 samples at 22050 Hz make 0.3 s of sound. The fixed seed gives the same noise on every
      // call.
      float[] f = new float[6615];
      var rng = new System.Random(5);
      for (int i = 0; i < f.Length; i++)
      {
         float t = i / 22050f;
         float s = 0;
         // Two strikes 45 ms apart. Each is a noise burst plus two decaying tones.
         foreach (float onset in new[] { 0f, 0.045f })
         {
            float u = t - onset;
            if (u < 0) continue;
            s += ((float)rng.NextDouble() * 2 - 1) * Mathf.Exp(-u * 900f) * 0.9f;
            s += Mathf.Sin(u * 2f * Mathf.PI * 3150f) * Mathf.Exp(-u * 38f) * 0.22f;
            s += Mathf.Sin(u * 2f * Mathf.PI * 5230f) * Mathf.Exp(-u * 55f) * 0.12f;
         }
         // The strikes overlap, so the sum is clamped to the valid sample range.
         f[i] = Mathf.Clamp(s, -1f, 1f);
      }
      var clip = AudioClip.Create("Nuke_CarabinerSnap", f.Length, 1, 22050, false);
      clip.SetData(f, 0);
      // The clip is cached in _snap, so it is kept out of Unity's unused-asset cleanup.
      clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
      return clip;
   }

   /// <summary>Stands the anchor, replacing any standing one. Placing it again almost on the
   /// same spot does nothing.</summary>
   internal static void Place(Vector3 at)
   {
      // Within 0.5 m (0.25 squared) of a standing live anchor, placing is ignored. A playback
      // anchor is always replaced.
      if (Out && !Replayed && (at - Pos).sqrMagnitude < 0.25f) return;
      Remove();
      // Stand it on whatever is below - roof or floor - not the point that was aimed at.
      if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
         at = hit.point;
      Pos = at;
      Build();
   }

   /// <summary>Shows / hides the anchor as a playback prop. On places it at
   /// <paramref name="at"/> if no anchor is standing; off removes it only if it was placed
   /// for playback.</summary>
   internal static void Replay(bool on, Vector3 at)
   {
      if (on)
      {
         // If a live anchor already stands, it is left as it is and stays grabbable.
         if (!Out)
         {
            Place(at);
            // Set after Place, because Place goes through Remove, which clears Replayed.
            Replayed = true;
         }
      }
      else if (Replayed) Remove();
   }

   internal static void Remove()
   {
      // Destroy takes effect later in the frame, but _root is cleared now, so Out is false at
      // once.
      if (_root != null) Object.Destroy(_root);
      _root = null;
      _line?.Hide();
      _lead?.Hide();
      // Removing the anchor also unclips the player.
      Replayed = Snagged = Clipped = false;
      _held = _mine = -1;
      _hand = null;
   }

   /// <summary>Lets go of the line without being taken.</summary>
   internal static void Unclip()
   {
      Clipped = false;
      _mine = -1;
   }

   /// <summary>Grabbing and the lines - at most once per frame, whoever calls it.</summary>
   internal static void Update()
   {
      // Several callers may run this in one frame; the frame stamp makes only the first call do
      // any work, so grip and release are judged once per frame.
      if (_frame == Time.frameCount || _root == null) return;
      _frame = Time.frameCount;

      // Nothing is grabbable during playback; only the lines are drawn.
      if (!Replayed) { AC130.Controls.Sample(); Grab(); }
      Draw();
   }

   private static void Grab()
   {
      var rig = Player.RigManager != null ? Player.RigManager.physicsRig : null;
      // Falls back to 0.35 m below the head, then to the post top, so a missing rig still yields a
      // point.
      var chest = rig != null && rig.m_chest != null ? rig.m_chest.position
         : Player.Head != null ? Player.Head.position - Vector3.up * 0.35f
         : Top;

      if (_held >= 0)
      {
         var c = _clips[_held];
         // Let go at the chest and it clips on to you; let go anywhere else and it goes
         // back to the post.
         if (_hand == null || Squeeze(_hand) < 0.35f)
         {
            // While snagged, nothing clips on. Letting go of your own clip then unclips you,
            // wherever it is.
            if (!Snagged && (c.position - chest).sqrMagnitude < ToChest * ToChest)
            {
               // Re-releasing your own clip at the chest still snaps, but it does not repeat the
               // notice.
               bool reclip = Clipped && _mine == _held;
               Clipped = true;
               _mine = _held;
               Snap(chest);
               if (!reclip) NukeMod.Notify("Clipped on - the plane will take you out");
            }
            else if (_held == _mine)
            {
               Unclip();
               Snap(c.position);
               NukeMod.Notify("Unclipped - you'll be left behind");
            }
            _held = -1;
            _hand = null;
         }
         else c.position = Palm(_hand);
      }
      else if (!Snagged)
      {
         foreach (var hand in new[] { Player.RightHand, Player.LeftHand })
         {
            // A hand already holding something cannot take a clip.
            if (hand == null || hand.m_CurrentAttachedGO != null || Squeeze(hand) < 0.6f) continue;
            var palm = Palm(hand);
            // The right hand is tried first, and the lowest-index clip in reach wins.
            for (int i = 0; i < Clips && _held < 0; i++)
               if ((_clips[i].position - palm).sqrMagnitude < Reach * Reach)
               { _held = i; _hand = hand; }
            if (_held >= 0) break;
         }
      }

      for (int i = 0; i < Clips; i++)
         if (i != _held) _clips[i].position = Clipped && i == _mine ? chest : _root!.transform.TransformPoint(_rest[i]);
   }

   private static float Squeeze(Hand hand) =>
      hand == Player.RightHand ? AC130.Controls.Right.GripAxis : AC130.Controls.Left.GripAxis;

   /// <summary>Where the clip should ride: the palm, or the hand itself if it has none.</summary>
   private static Vector3 Palm(Hand hand) =>
      hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;

   private static void Snap(Vector3 at)
   {
      _snap ??= SnapClip();
      NukeAudio.OneShot(_snap, at, NukeMod.Volume.Value, 1f, 1.5f, 0f, false);
   }

   private static void Draw()
   {
      if (!Snagged)
      {
         float t = Time.time;
         _pts[0] = Top;
         // The midpoint sways up to 0.5 m sideways, so the 40 m line drifts.
         _pts[1] = Top + Vector3.up * (LineUp / 2) + new Vector3(Mathf.Sin(t * 0.7f), 0, Mathf.Cos(t * 0.5f)) * 0.5f;
         _pts[2] = Top + Vector3.up * LineUp;
         _line!.Draw(_pts, 3);
      }
      else _line!.Hide();

      int lead = _held >= 0 ? _held : Clipped ? _mine : -1;
      if (lead < 0 || Snagged) { _lead!.Hide(); return; }

      // A slack curve from the top of the post down to the clip.
      var at = _clips[lead].position;
      _pts[0] = Top;
      _pts[2] = at;
      // The sag is 15% of the span, capped at 0.3 m. At 1 m the line sags 0.15 m, and at 2 m or
      // more it sags 0.3 m.
      _pts[1] = (Top + at) / 2 + Vector3.down * Mathf.Min(0.3f, Vector3.Distance(Top, at) * 0.15f);
      _lead!.Draw(_pts, 3);
   }

   // Both lines are orange rope.

   private static RopeRenderer Rope(string name)
   {
      var r = new RopeRenderer();
      r.Create(name);
      r.SetColor(RopeColor.Orange);
      return r;
   }

   private static void Show(Transform parent, Mesh mesh, Material[] mats)
   {
      var go = new GameObject("Nuke_AnchorPart");
      go.transform.SetParent(parent, false);
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      var r = go.AddComponent<MeshRenderer>();
      var slots = new Material[mesh.subMeshCount];
      // If there are more submeshes than materials, the extra submeshes reuse the last material.
      for (int i = 0; i < slots.Length; i++) slots[i] = mats[Mathf.Min(i, mats.Length - 1)];
      r.sharedMaterials = slots;
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
   }

   private static Mesh BodyMesh()
   {
      var mb = new Mb(8);
      mb.Tube(2, new List<Vector3>() { new(0, 0, 0), new(0, 0.04f, 0) }, 0.55f, 32);   // round foot
      mb.Tube(4, new List<Vector3>() { new(0, 0.04f, 0), new(0, 0.13f, 0) }, 0.22f, 24); // base collar
      mb.Tube(3, new List<Vector3>() { new(0, 0.12f, 0), new(0, 0.74f, 0) }, 0.17f, 24); // post
      mb.Tube(4, new List<Vector3>() { new(0, 0.72f, 0), new(0, 0.77f, 0) }, 0.18f, 24); // top collar
      mb.Tube(5, new List<Vector3>() { new(0, 0.42f, 0), new(0, 0.47f, 0) }, 0.176f, 24); // steel ring
      for (int i = 0; i < 4; i++)   // four upright ribs round the post
      {
         var d = Quaternion.Euler(0, i * 90 + 45, 0);
         mb.Box(5, d * new Vector3(0.172f, 0.43f, 0), new Vector3(0.012f, 0.6f, 0.05f), d);
      }
      for (int i = 0; i < 8; i++)   // eight studs round the foot
      {
         float ang = i * Mathf.PI / 4;
         mb.Box(4, new(Mathf.Cos(ang) * 0.47f, 0.05f, Mathf.Sin(ang) * 0.47f), new Vector3(0.035f, 0.022f, 0.035f), Quaternion.identity);
      }
      for (int s = -1; s <= 1; s += 2)   // a tie-down loop on either side of the foot
         mb.Tube(4, new List<Vector3>() { new(s * 0.4f, 0.04f, -0.09f), new(s * 0.47f, 0.11f, -0.07f), new(s * 0.47f, 0.11f, 0.07f), new(s * 0.4f, 0.04f, 0.09f) }, 0.012f, 6);
      mb.Tube(2, new List<Vector3>() { new(-0.03f, 0.76f, 0), new(-0.03f, 0.81f, 0), new(0.03f, 0.81f, 0), new(0.03f, 0.76f, 0) }, 0.009f, 6); // cable bridle on top
      return mb.Build("Nuke_Anchor");
   }

   private static Mesh BinerMesh()
   {
      var mb = new Mb(8);
      mb.Tube(2, new List<Vector3>()
      {
         new Vector3(0, 0, 0), new(0, -0.09f, 0), new(0.03f, -0.095f, 0), new(0.05f, -0.075f, 0),
         new(0.055f, -0.045f, 0), new(0.05f, -0.015f, 0), new(0.03f, 0.003f, 0), new(0, 0, 0),
      }, 0.0055f, 6);
      mb.Box(4, new Vector3(0.052f, -0.03f, 0), new Vector3(0.012f, 0.03f, 0.012f), Quaternion.identity);   // spring keeper
      return mb.Build("Nuke_Carabiner");
   }

   private static void Build()
   {
      var mats = Heli.LittleBirdModel.Get().Mats;
      // The meshes are built once and shared by every placement.
      _body ??= BodyMesh();
      _biner ??= BinerMesh();

      _root = new GameObject("Nuke_ExtractionAnchor");
      _root.transform.position = Pos;
      Show(_root.transform, _body, mats);

      // Solid: a flat foot and the post.
      var foot = _root.AddComponent<BoxCollider>();
      foot.center = new Vector3(0, 0.02f, 0);
      foot.size = new Vector3(0.9f, 0.04f, 0.9f);
      var post = _root.AddComponent<CapsuleCollider>();
      post.center = new Vector3(0, 0.45f, 0);
      post.radius = 0.18f;
      post.height = 0.8f;

      for (int i = 0; i < Clips; i++)
      {
         // Four carabiners spaced evenly round the post near its top.
         float ang = (i + 0.5f) * Mathf.PI * 2 / Clips;
         _rest[i] = new Vector3(Mathf.Cos(ang) * 0.21f, 0.66f, Mathf.Sin(ang) * 0.21f);
         var clip = new GameObject("Nuke_Carabiner").transform;
         clip.SetParent(_root.transform, false);
         clip.localPosition = _rest[i];
         Show(clip, _biner, mats);
         _clips[i] = clip;
      }

      // The ropes are made once and reused. Remove only hides them.
      _line ??= Rope("Nuke_AnchorLine");
      _lead ??= Rope("Nuke_AnchorLead");
   }
}
