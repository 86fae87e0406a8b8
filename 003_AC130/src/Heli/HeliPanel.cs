// Four buttons on a small panel. Pressed with a free hand: reach
// out and touch one. Each button lights when its function is on.
using System;
using AC130;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Heli
{
    internal class HeliPanel
    {
        /// <summary>
        /// Values double as indexes into Offsets and the color arrays. Check casts its loop index
        /// straight to this enum.
        /// </summary>
        internal enum Button { Start = 0, Hover = 1, Ropes = 2, Crash = 3 }

        // Fingertip range, and how far away the button must be before
        // it presses again.
        private const float PressReach = 0.10f;
        /// <summary>
        /// Rearm is larger than PressReach, which gives hysteresis. A hand at 0.12 m neither
        /// presses nor rearms, so resting near the edge cannot repeat a press.
        /// </summary>
        private const float Rearm = 0.16f;

        /// <summary>
        /// Button centers are 0.1 m apart along local x, in the order of the Button enum.
        /// </summary>
        private static readonly Vector3[] Offsets =
        {
            new Vector3(-0.15f, 0f, 0f),
            new Vector3(-0.05f, 0f, 0f),
            new Vector3(0.05f, 0f, 0f),
            new Vector3(0.15f, 0f, 0f),
        };

        private static readonly Color[] OffColors =
        {
            new Color(0.10f, 0.35f, 0.10f),
            new Color(0.40f, 0.35f, 0.05f),
            new Color(0.10f, 0.20f, 0.45f),
            new Color(0.45f, 0.06f, 0.05f),
        };

        private static readonly Color[] OnColors =
        {
            new Color(0.2f, 1.0f, 0.25f),
            new Color(1.0f, 0.85f, 0.15f),
            new Color(0.3f, 0.6f, 1.0f),
            new Color(1.0f, 0.15f, 0.1f),
        };

        private readonly Heli _heli;
        private readonly Transform _root;
        /// <summary>
        /// Built once and shared by every panel on every helicopter.
        /// </summary>
        private static Texture2D _labels;
        private readonly Material[] _mats = new Material[4];
        /// <summary>
        /// Each hand keeps its own arm state per button, so one hand's press does not block the
        /// other hand.
        /// </summary>
        private readonly bool[] _armedL = { true, true, true, true };
        private readonly bool[] _armedR = { true, true, true, true };

        internal HeliPanel(Heli heli)
        {
            _heli = heli;
            _root = new GameObject("Heli_Panel").transform;
            _root.SetParent(heli.T, false);
            _root.localPosition = heli.PanelPos;
            // Tilted back 35 degrees about local x.
            _root.localRotation = Quaternion.Euler(-35f, 0f, 0f);

            Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            Shader ui = Shader.Find("UI/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");

            // The panel board itself.
            Material board = new Material(lit);
            if (board.HasProperty("_BaseColor")) { board.SetColor("_BaseColor", new Color(0.08f, 0.08f, 0.09f)); }
            Cube(_root, new Vector3(0f, -0.015f, 0f), new Vector3(0.42f, 0.03f, 0.12f), board);

            // The buttons themselves.
            for (int i = 0; i < 4; i++)
            {
                _mats[i] = new Material(ui);
                Paint(_mats[i], OffColors[i]);
                // Each button sits 1 cm above and 1 cm toward +z from its offset on the board.
                Cube(_root, Offsets[i] + new Vector3(0f, 0.010f, 0.010f), new Vector3(0.07f, 0.025f, 0.05f), _mats[i]);
            }

            // One label strip for all four buttons.
            GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Presses come from distance checks in Check, not from contact, so the primitive needs
            // no collider.
            UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
            cap.transform.SetParent(_root, false);
            cap.transform.localPosition = new Vector3(0f, 0.002f, -0.042f);
            // A quad faces -z by default, and this rotation lays it flat on the board.
            cap.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Wider than the four buttons, so the first and last labels
            // have margin on either side.
            cap.transform.localScale = new Vector3(0.400f, 0.035f, 1f);
            Material capMat = new Material(ui);
            Texture2D caps = Labels();
            // Setting both texture names covers legacy shaders and URP shaders.
            if (capMat.HasProperty("_MainTex")) { capMat.SetTexture("_MainTex", caps); }
            if (capMat.HasProperty("_BaseMap")) { capMat.SetTexture("_BaseMap", caps); }
            MeshRenderer capRend = cap.GetComponent<MeshRenderer>();
            capRend.sharedMaterial = capMat;
            capRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // START, HOVER, ROPES, CRASH on a 400x36 strip.
        private static Texture2D Labels()
        {
            if (_labels != null) { return _labels; }
            Color32[] pix = new Color32[400 * 36];
            Color32 bg = new Color32(10, 10, 12, 255);
            for (int i = 0; i < pix.Length; i++) { pix[i] = bg; }

            string[] names = { "START", "HOVER", "ROPES", "CRASH" };
            for (int b = 0; b < 4; b++)
            {
                // Each label is centered in a 100-pixel cell at 50, 150, 250 and 350. The strip is
                // 0.4 m wide for 400 px, so 1 px is 1 mm. START at 50 px lies 150 mm left of
                // center, which matches the -0.15 offset of its button.
                int cx = 50 + b * 100 - PixelFont.Measure(names[b], 2) / 2;
                PixelFont.Draw(pix, 400, 36, names[b], cx, 11, 2, new Color32(230, 230, 230, 255), false);
            }

            // Flipped into Unity's bottom-up row order.
            Color32[] flip = new Color32[pix.Length];
            // Source row y goes to row 35 - y. For example, the top row 0 lands in row 35.
            for (int y = 0; y < 36; y++) { Array.Copy(pix, y * 400, flip, (35 - y) * 400, 400); }
            _labels = new Texture2D(400, 36, TextureFormat.RGBA32, false);
            _labels.filterMode = FilterMode.Bilinear;
            // Keeps the cached texture from being unloaded as unused while the static field still
            // holds it.
            _labels.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _labels.SetPixels32(flip);
            // No mipmaps are updated, and the CPU-side pixel copy is released after upload.
            _labels.Apply(false, true);
            return _labels;
        }

        private static void Cube(Transform parent, Vector3 pos, Vector3 size, Material m)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localScale = size;
            MeshRenderer rend = o.GetComponent<MeshRenderer>();
            rend.sharedMaterial = m;
            // Every panel on every helicopter everywhere, never
            // shadowing a thing.
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static void Paint(Material m, Color c)
        {
            // Both color names are set so that legacy and URP shaders both take the color.
            if (m.HasProperty("_Color")) { m.SetColor("_Color", c); }
            if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); }
        }

        internal void Update()
        {
            // Becomes null once the panel object has been destroyed.
            if (_root == null) { return; }

            // The lights show what is actually happening, including to
            // one somebody else is flying.
            bool[] lit = { _heli.EngineOn || _heli.Rpm > 0.05f, _heli.Hover, _heli.RopesDown, _heli.Crashing };
            // The Start light stays lit while Rpm is above 0.05, so it remains on while the rotor
            // spins down after shutdown.
            for (int i = 0; i < 4; i++) { Paint(_mats[i], lit[i] ? OnColors[i] : OffColors[i]); }

            // Replays show their lights but cannot be pressed.
            if (_heli.Type == Heli.Kind.Replay) { return; }
            Transform head = Player.Head;
            // 4 is a squared distance, so hands are only checked while the head is within 2 m of
            // the panel.
            if (head == null || (head.position - _root.position).sqrMagnitude > 4f) { return; }

            Check(Player.LeftHand, _armedL);
            Check(Player.RightHand, _armedR);
        }

        private void Check(Hand hand, bool[] armed)
        {
            if (hand == null) { return; }
            // Falls back to the hand's own transform when no palm transform is set.
            Vector3 point = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;
            for (int i = 0; i < 4; i++)
            {
                // The target point is 2 cm above and 1 cm beyond the button's offset, taken into
                // world space through the panel's transform.
                float d = Vector3.Distance(point, _root.TransformPoint(Offsets[i] + new Vector3(0f, 0.02f, 0.01f)));
                // Worked trace: a fingertip at 0.08 m presses once and disarms the button. It
                // presses again only after it has moved beyond 0.16 m and come back within 0.10 m.
                if (armed[i] && d < PressReach)
                {
                    armed[i] = false;
                    HeliMod.Press(_heli, (Button)i);
                }
                else if (!armed[i] && d > Rearm)
                {
                    armed[i] = true;
                }
            }
        }
    }
}
