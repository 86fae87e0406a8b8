// Stand-in for the player and the game (the start): a hand swung through the air, a knife in the hand and a quad
// bike driving across the level.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        const string KnifeBarcode = "Host.Spawnable.Knife";

        // The hand moves in a straight line to the point in the time given (0.1 s if none); the hand's body and
        // what it holds carry that speed, as the game's physics hand does, and stop with it.
        [Verb("swing", "swing <left|right> x y z [seconds]")]
        void Swing(string[] w)
        {
            var hand = HandOf(w[1]);
            var from = hand.transform.position;
            var to = V(w, 2);
            int n = Mathf.Max(1, Mathf.RoundToInt((w.Length > 5 ? F(w[5]) : 0.1f) / FrameSeconds));
            var v = (to - from) / (n * FrameSeconds);
            for (int i = 1; i <= n; i++)
            {
                World.SetPose(w[1], Vector3.Lerp(from, to, i / (float)n), hand.transform.rotation);
                Carry(hand, v);
                Frame();
            }
            Carry(hand, Vector3.zero);
            Print($"[Host] swung the {w[1]} hand at {v.magnitude:0.0} m/s");
        }

        static void Carry(Hand hand, Vector3 v)
        {
            hand.rb.velocity = v;
            var held = hand.AttachedReceiver != null ? hand.AttachedReceiver.Host : null;
            if (held != null && held.Rb != null) held.Rb.velocity = v;
        }

        // A knife (a blade that stabs and slashes) in the hand, its blade pointing ahead.
        [Verb("knife", "knife <left|right>")]
        void Knife(string[] w)
        {
            var hand = HandOf(w[1]);
            AssetWarehouse.Crates[KnifeBarcode] = MakeKnife;
            var palm = hand.palmPositionTransform;
            var knife = AssetWarehouse.Spawn(KnifeBarcode, palm.position, palm.rotation);
            if (hand.AttachedReceiver != null) hand.AttachedReceiver.ForceDetach(hand);
            knife.GetComponentInChildren<Grip>().OnGrabConfirm(hand, true);
            Print($"[Host] knife in the {w[1]} hand");
        }

        static GameObject MakeKnife(Vector3 at, Quaternion rotation)
        {
            var go = new GameObject("Knife");
            go.transform.SetPositionAndRotation(at, rotation);
            go.layer = 10;
            go.AddComponent<MarrowEntity>();
            var host = go.AddComponent<InteractableHost>();
            host.Rb = go.AddComponent<Rigidbody>();
            host.Rb.mass = 0.3f;
            go.AddComponent<StabSlash>();
            var blade = go.AddComponent<BoxCollider>();
            blade.center = new Vector3(0f, 0f, 0.15f);
            blade.size = new Vector3(0.005f, 0.03f, 0.2f);
            var grip = new GameObject("Handle");
            grip.layer = 10;
            grip.transform.SetParent(go.transform, false);
            grip.AddComponent<BoxCollider>().size = new Vector3(0.03f, 0.03f, 0.1f);
            grip.AddComponent<Grip>();
            return go;
        }

        // A quad bike at the point driving ahead (+z) at the speed given; its wheels keep it on level ground.
        [Verb("atv", "atv x y z [speed]")]
        void Quad(string[] w)
        {
            var go = new GameObject("ATV");
            go.transform.position = V(w, 1);
            go.AddComponent<Atv>();
            var body = go.AddComponent<Rigidbody>();
            body.mass = 250f;
            body.useGravity = false;
            body.velocity = Vector3.forward * (w.Length > 4 ? F(w[4]) : 8f);
            go.AddComponent<BoxCollider>().size = new Vector3(1.1f, 0.9f, 1.9f);
            var seat = new GameObject("Seat");
            seat.transform.SetParent(go.transform, false);
            seat.transform.localPosition = new Vector3(0f, 0.5f, -0.2f);
            seat.AddComponent<Seat>();
            Print("[Host] ATV driving at " + body.velocity.magnitude.ToString("0.0") + " m/s");
        }

        // The player is taken to stand at the point; with nothing under the feet, the body falls.
        [Verb("teleport", "teleport x y z")]
        void Teleport(string[] w)
        {
            BoneLib.Player.RigManager.Teleport(V(w, 1), true);
            Print($"[Host] teleported to {w[1]} {w[2]} {w[3]}");
        }

        // Every particle system whose path holds the filter, with the particles it shows now.
        [Verb("particles", "particles <filter>")]
        void Particles(string[] w)
        {
            foreach (var ps in Object.FindObjectsOfType<ParticleSystem>())
            {
                var path = PathOf(ps.transform);
                if (path.IndexOf(w[1], System.StringComparison.OrdinalIgnoreCase) >= 0) Print($"[Particles] {path}: {ps.Alive}");
            }
        }
    }
}
