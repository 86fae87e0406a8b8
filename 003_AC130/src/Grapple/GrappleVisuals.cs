/*
 * Builds the local grapple's marker objects from collider-free primitive shapes: a hook model, an
 * aim dot, two hand markers and a waist ring, all hidden until callers show them. BuildHook is
 * static so that remote and replayed ropes can make their own hook models, and all parts share
 * materials cached per colour.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Grapple
{
    internal class GrappleVisuals
    {
        private GameObject _root;
        /// <summary>
        /// Tried in order; the first shader that Shader.Find returns is used.
        /// </summary>
        private static readonly string[] LitShaders =
        {
            "Universal Render Pipeline/Lit (PBR Workflow)",
            "Universal Render Pipeline/Lit",
            "Universal Render Pipeline/Simple Lit",
        };
        /// <summary>
        /// Shared across instances and keyed by colour, so parts of one colour reuse one material.
        /// </summary>
        private static readonly Dictionary<Color, Material> _mats = new Dictionary<Color, Material>();

        internal Transform Hook;
        internal Transform Dot;
        internal Transform MarkerL;
        internal Transform MarkerR;
        internal Transform WaistMarker;
        /// <summary>
        /// The visuals root serves as the sound source; it is null before Build.
        /// </summary>
        internal GameObject SoundSource
        {
            get { return _root; }
        }
        internal bool Built
        {
            get { return _root != null; }
        }

        internal void Build()
        {
            // Build runs once; later calls keep the existing objects.
            if (_root != null)
                return;

            _root = new GameObject("Grapple_Visuals");
            // The root survives scene loads, so Build need not repeat after a level change.
            Object.DontDestroyOnLoad(_root);

            Hook = BuildHook(_root.transform);
            Hook.gameObject.SetActive(false);

            Dot = Part(_root.transform, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.05f, new Color(1f, 0.15f, 0.1f)).transform;
            Dot.gameObject.SetActive(false);

            Color markerColor = new Color(0.3f, 1f, 0.45f);
            MarkerL = Part(_root.transform, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.035f, markerColor).transform;
            MarkerR = Part(_root.transform, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.035f, markerColor).transform;
            // A flat disc: a cylinder squashed to 0.004 in height.
            WaistMarker = Part(_root.transform, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.12f, 0.004f, 0.12f), new Color(0.3f, 0.8f, 1f)).transform;
            MarkerL.gameObject.SetActive(false);
            MarkerR.gameObject.SetActive(false);
            WaistMarker.gameObject.SetActive(false);
        }

        internal static Transform BuildHook(Transform parent)
        {
            Color gunmetal = new Color(0.62f, 0.64f, 0.68f);
            Transform model = new GameObject("Hook").transform;
            model.SetParent(parent, false);

            Transform body = Part(model, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.022f, 0.045f, 0.022f), gunmetal).transform;
            // Turns the cylinder's Y axis onto Z so the body lies along the hook's forward
            // direction.
            body.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // Three prongs are spaced 120 degrees around the forward axis. Each is offset 0.02 out
            // and 0.018 forward, then tilted 35 degrees about its local X axis.
            for (int i = 0; i < 3; i++)
            {
                GameObject prong = Part(model, PrimitiveType.Cube, Vector3.zero, new Vector3(0.01f, 0.01f, 0.06f), gunmetal);
                Quaternion spin = Quaternion.Euler(0f, 0f, i * 120f);
                prong.transform.localPosition = spin * new Vector3(0f, 0.02f, 0.018f);
                prong.transform.localRotation = spin * Quaternion.Euler(-35f, 0f, 0f);
            }

            return model;
        }

        internal void HideAll()
        {
            // Before Build there is nothing to hide.
            if (_root == null)
                return;
            Hook.gameObject.SetActive(false);
            Dot.gameObject.SetActive(false);
            MarkerL.gameObject.SetActive(false);
            MarkerR.gameObject.SetActive(false);
            WaistMarker.gameObject.SetActive(false);
        }

        private static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // The collider is removed so the decoration does not collide with the world or the
            // player.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(color);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        private static Material Mat(Color color)
        {
            Material m;
            // A cached entry whose material was destroyed compares equal to null under Unity's
            // null check, so it is rebuilt.
            if (_mats.TryGetValue(color, out m) && m != null)
                return m;

            Shader shader = null;
            foreach (string name in LitShaders)
            {
                shader = Shader.Find(name);
                if (shader != null)
                    break;
            }
            // The flag keeps the material from being unloaded as unused, and instancing lets
            // same-colour parts batch.
            m = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };
            // The colour is written to whichever of the URP or legacy colour properties the shader
            // has.
            if (m.HasProperty("_BaseColor"))
                m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness"))
                m.SetFloat("_Smoothness", 0.45f);
            _mats[color] = m;
            return m;
        }
    }
}
