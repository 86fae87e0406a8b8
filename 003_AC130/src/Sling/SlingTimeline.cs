/*
 * Tick is polled with the local sling's state and watches WorldPlayer.recording; during a
 * recording it attaches at most one SlingStrapRecorder to the world player. While recording, that
 * recorder samples SlingMod.StrapSnapshot into a PolyTrack. It writes and reads the track,
 * together with one style byte and one width, through Timeline's binary stream. On playback it
 * samples the track into a StrapRenderer, the same ribbon class RemoteSlings uses. StrapRenderer
 * owns a fixed-size mesh of MaxPoints vertex pairs plus a SlingHardware object posed on the same
 * points.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Sling
{
    /// <summary>Registers the sling strap recorder with Timeline and attaches
    /// one to the world player while a recording runs and the sling is
    /// active.</summary>
    internal static class SlingTimeline
    {
        /// <summary>Recorder-ID byte the sling strap recorder is registered
        /// under.</summary>
        internal const byte RecorderId = 230;

        /// <summary>
        /// _wasRecording detects the start of a new recording, and _current is the recorder already
        /// attached to it, which stops a second one being added.
        /// </summary>
        private static bool _wasRecording;
        private static SlingStrapRecorder _current;

        internal static void Register()
        {
            // Reaches Timeline's non-public static recorder registry by reflection. If the field
            // is missing or has another type, the cast yields null and nothing is registered.
            var registry = typeof(SerializableRegistry).GetField("recorderTypeRegistry", BindingFlags.Static | BindingFlags.NonPublic)
                ?.GetValue(null) as Dictionary<byte, System.Type>;
            if (registry != null) registry[RecorderId] = typeof(SlingStrapRecorder);
        }

        internal static void Tick(bool slingActive)
        {
            // Outside a recording the state resets, so the next recording gets a fresh recorder.
            if (!WorldPlayer.recording)
            {
                _current = null;
                _wasRecording = false;
                return;
            }
            if (!_wasRecording) _current = null;
            _wasRecording = true;
            // If the sling is inactive when recording begins, the recorder is attached on the
            // first later tick where it is active, starting at that tick's play head.
            if (_current == null && slingActive)
            {
                // Uses the timeline holder's world player when there is one, otherwise
                // WorldPlayer.Instance.
                var player = TimelineMainClass.timelineHolder is not null
                    ? TimelineMainClass.timelineHolder.worldPlayer
                    : WorldPlayer.Instance;
                if (player is null) return;
                // Registration is an assignment by key, so repeating it before each attach is
                // harmless.
                Register();
                var recorder = new SlingStrapRecorder();
                recorder.OnInitializedRecording(null);
                recorder.recording = true;
                recorder.initTime = WorldPlayer.playHead;
                player.AddRecorderToRecord(recorder);
                _current = recorder;
            }
        }
    }

    /// <summary>Serializes one slung rig's stretched-belt polyline, with its
    /// style and width, as a PolyTrack captured at 30 Hz, and replays it
    /// through a StrapRenderer.</summary>
    public class SlingStrapRecorder : ObjectRecorder
    {
        /// <summary>
        /// _buf is scratch space shared by Capture and Playback, sized to StrapRenderer.MaxPoints
        /// (24).
        /// </summary>
        private readonly PolyTrack _track = new PolyTrack();
        private readonly Vector3[] _buf = new Vector3[StrapRenderer.MaxPoints];
        /// <summary>
        /// Starts at MinValue so the first Capture always passes the throttle.
        /// </summary>
        private float _lastCapture = float.MinValue;
        private float _widthCm = 3.5f;
        private byte _style;

        public override byte SerializeableID => SlingTimeline.RecorderId;
        public override string GetName() => "Gun Sling";

        public override void OnInitializedRecording(Object obj) => _track.Clear();

        public override void Capture(float time)
        {
            // Limits capture to 30 Hz: after a capture at 0.000 s, a call at 0.020 s is skipped
            // and one at 0.034 s is taken.
            if (time - _lastCapture < (1f / 30f)) return;
            _lastCapture = time;
            int n = SlingMod.StrapSnapshot(_buf);
            // Style and width are taken only from frames with a usable strap. Only the last values
            // seen are kept, and they apply to the whole track.
            if (n >= 2)
            {
                _style = (byte)SlingMod.CurrentStyle;
                _widthCm = SlingMod.WidthCm.Value;
            }
            // A frame without a strap is still added, with zero points, so the track records that
            // the strap was absent at that time.
            _track.Add(time, _buf, n >= 2 ? n : 0);
        }

        public override void OnRecordingCompleted() { }

        private StrapRenderer _strap;

        public override void OnInitializedPlayback()
        {
            if (_strap == null)
            {
                _strap = new StrapRenderer();
                _strap.Create("Timeline_SlingStrap");
            }
        }

        public override void Playback(float time)
        {
            // Builds the renderer lazily in case Playback runs before OnInitializedPlayback.
            if (_strap == null) OnInitializedPlayback();
            int n = _track.Sample(time, _buf);
            if (n < 2)
            {
                _strap.Hide();
                return;
            }
            // Width is stored in centimetres; the 3.5 cm default becomes 0.035 m for Draw.
            _strap.Draw(_buf, n, (SlingStyle)_style, _widthCm / 100f);
        }

        public override void OnPlaybackCompleted() => _strap?.Hide();
        public override void OnHide(bool hide) { if (hide) _strap?.Hide(); }

        /// <summary>
        /// Must agree with WriteToStream; the 1 and the 4 are the style byte and the width float.
        /// </summary>
        public override int GetSize() => base.GetSize() + 1 + 4 + _track.ByteSize;

        /// <summary>
        /// Layout: base data, style byte, width float, frame count int32, then for each frame its
        /// time, a point-count byte and that many Vector3s. The Vector3s are taken from the flat
        /// Points array beginning at Starts[f].
        /// </summary>
        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteByte(_style);
            stream.WriteSingle(_widthCm);
            stream.WriteInt32(_track.FrameCount);
            for (int f = 0; f < _track.FrameCount; f++)
            {
                stream.WriteSingle(_track.Times[f]);
                byte count = _track.Counts[f];
                stream.WriteByte(count);
                int start = _track.Starts[f];
                for (int p = 0; p < count; p++) stream.WriteVector3(_track.Points[start + p]);
            }
        }

        /// <summary>
        /// Reads fields in exactly the order WriteToStream writes them; any change to one must be
        /// mirrored in the other.
        /// </summary>
        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _style = stream.ReadByte();
            _widthCm = stream.ReadSingle();
            _track.Clear();
            int frames = stream.ReadInt32();
            // 255 is the largest count a byte can hold, so every frame fits. All points are read
            // to keep the stream aligned, but only the first StrapRenderer.MaxPoints are kept.
            var points = new Vector3[255];
            for (int f = 0; f < frames; f++)
            {
                float t = stream.ReadSingle();
                byte count = stream.ReadByte();
                for (int p = 0; p < count; p++) points[p] = stream.ReadVector3();
                _track.Add(t, points, Mathf.Min(count, StrapRenderer.MaxPoints));
            }
        }
    }

    /// <summary>Small dynamic mesh that renders one strap polyline as a
    /// camera-facing ribbon, together with its sling hardware. Used by
    /// Timeline playback and by other players' slings.</summary>
    internal class StrapRenderer
    {
        /// <summary>
        /// Each point becomes a left/right vertex pair, giving 48 vertices and 23 segments.
        /// </summary>
        internal const int MaxPoints = 24;
        private GameObject _go;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        /// <summary>
        /// Interop arrays are allocated once in Create and refilled in place on every Draw.
        /// </summary>
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _verts, _normals;
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2> _uvCache;
        private readonly SlingHardware _hardware = new SlingHardware();

        internal void Create(string name)
        {
            if (_go != null) return;
            _go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            _mesh.MarkDynamic();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _go.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _verts = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(MaxPoints * 2);
            _normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(MaxPoints * 2);
            var uvs = new Vector2[MaxPoints * 2];
            // Two-sided quads between consecutive point pairs.
            var tris = new int[(MaxPoints - 1) * 12];
            // Segment i joins pairs (2i, 2i+1) and (2i+2, 2i+3) with 12 indices: two triangles in
            // one winding and the same two reversed. For i = 0 that gives 0,2,1 / 1,2,3 / 0,1,2 /
            // 1,3,2.
            for (int i = 0, t = 0; i < MaxPoints - 1; i++)
            {
                int a = i * 2, b = a + 2;
                tris[t++] = a; tris[t++] = b; tris[t++] = a + 1;
                tris[t++] = a + 1; tris[t++] = b; tris[t++] = b + 1;
                tris[t++] = a; tris[t++] = a + 1; tris[t++] = b;
                tris[t++] = a + 1; tris[t++] = b + 1; tris[t++] = b;
            }
            // Vertices are all zero here; real positions are written by Draw.
            _mesh.vertices = _verts;
            _mesh.uv = uvs;
            _mesh.triangles = tris;
            _go.SetActive(false);
            _hardware.Create(name + "_Hardware", 0);
            _hardware.SetActive(false);
        }

        internal void Hide()
        {
            if (_go != null) _go.SetActive(false);
            _hardware.SetActive(false);
        }

        internal void Destroy()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null;
            _hardware.Destroy();
        }

        /// <summary>Draw pts[0..count) as a camera-facing strap ribbon. widthMeters
        /// is the strap's physical width.</summary>
        internal void Draw(Vector3[] pts, int count, SlingStyle style, float widthMeters)
        {
            // Without Create or with fewer than two points, both ribbon and hardware are hidden.
            if (_go == null || count < 2) { Hide(); return; }
            _go.SetActive(true);
            _renderer.sharedMaterial = Mat(style);

            // With no main camera, the ribbon faces a point 1 m above the first strap point.
            Vector3 cam = Camera.main != null ? Camera.main.transform.position : pts[0] + Vector3.up;
            float half = widthMeters * 0.5f;
            float vCoord = 0f;
            var uvs = _uvCache ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(MaxPoints * 2);

            // All MaxPoints pairs are written every call. For i at or past count, idx clamps to
            // the last point, so with count = 5 the pairs for i = 5..23 all sit on pts[4] and form
            // zero-area triangles.
            for (int i = 0; i < MaxPoints; i++)
            {
                int idx = Mathf.Min(i, count - 1);
                Vector3 p = pts[idx];
                // Central difference for inner points; the two end points get one-sided
                // differences.
                Vector3 tangent = pts[Mathf.Min(idx + 1, count - 1)] - pts[Mathf.Max(idx - 1, 0)];
                Vector3 view = cam - p;
                // The side vector is perpendicular to both the strap and the line to the camera,
                // which turns the ribbon toward the viewer. When the strap points straight at the
                // camera, world right is used instead.
                Vector3 side = Vector3.Cross(tangent, view);
                side = side.sqrMagnitude > 1e-10f ? side.normalized * half : Vector3.right * half;

                // V advances by segment length over four strap widths, so a 3.5 cm strap repeats
                // its texture every 14 cm. The collapsed tail keeps the last V.
                if (i > 0 && i < count)
                    vCoord += Vector3.Distance(pts[idx], pts[idx - 1]) / (widthMeters * 4f);

                _verts[i * 2] = p - side;
                _verts[i * 2 + 1] = p + side;
                Vector3 n = view.sqrMagnitude > 1e-8f ? view.normalized : Vector3.up;
                _normals[i * 2] = n;
                _normals[i * 2 + 1] = n;
                uvs[i * 2] = new Vector2(0f, vCoord);
                uvs[i * 2 + 1] = new Vector2(1f, vCoord);
            }

            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            _mesh.uv = uvs;
            // Vertices move every frame, so bounds are recomputed to keep culling correct.
            _mesh.RecalculateBounds();

            // Hardware is posed on the same points, facing the camera.
            // _drawPts/_cam let the face delegate be created once and reused.
            _drawPts = pts;
            _cam = cam;
            // The delegate reads the _drawPts and _cam fields when called, so it sees the current
            // points and camera even though it is created only once.
            _hardware.Pose(pts, count, widthMeters, _face ??= (i, t) => _cam - _drawPts[i]);
        }

        private Vector3[] _drawPts;
        private Vector3 _cam;
        private System.Func<int, Vector3, Vector3> _face;

        private static readonly System.Collections.Generic.Dictionary<SlingStyle, Material> _mats = new System.Collections.Generic.Dictionary<SlingStyle, Material>();

        private static Material Mat(SlingStyle style)
        {
            // One material per style, cached for the life of the program; the null check rebuilds
            // one whose Unity object has been destroyed.
            if (_mats.TryGetValue(style, out var m) && m != null) return m;
            // URP Lit, textured with the style's preset and its smoothness.
            var sh = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit");
            var m1 = new Material(sh); m1.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m = m1;
            var tex = SlingTextures.Get(style);
            // The HasProperty checks let either found shader be configured without touching
            // properties it lacks.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", UnityEngine.Color.white);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", SlingTextures.Smoothness(style));
            _mats[style] = m;
            return m;
        }
    }
}
