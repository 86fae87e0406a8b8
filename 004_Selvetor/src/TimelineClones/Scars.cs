using System.Collections.Generic;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// Wound marks on the clones: a dark quad on the hitbox nearest the hit, riding with the bone
/// and gone with the body. The oldest mark goes first past Max.
/// </summary>
internal static class Scars
{
    private const int Max = 96;
    /// <summary>A hit further than this from every clone's hitbox marks nothing.</summary>
    private const float Reach = 0.06f;
    private static readonly Queue<GameObject> _marks = new();
    private static readonly List<CloneBody> _bodies = new();
    private static Material _mat;

    internal static void Add(Vector3 point, Vector3 dir, Vector3 normal, float amount)
    {
        ClonesMod.CollectBodies(_bodies);
        CloneHitbox best = null;
        var at = point;
        float bestSqr = Reach * Reach;
        foreach (var body in _bodies)
            foreach (var box in body.Boxes)
            {
                if (box == null || box.Col == null) continue;
                var p = box.Col.ClosestPoint(point);
                float d = (p - point).sqrMagnitude;
                if (d >= bestSqr) continue;
                bestSqr = d;
                best = box;
                at = p;
            }
        if (best == null) return;

        var n = normal.sqrMagnitude > 0.01f ? normal.normalized : dir.sqrMagnitude > 1e-6f ? -dir.normalized : Vector3.up;
        var mark = GameObject.CreatePrimitive(PrimitiveType.Quad);
        mark.name = "CloneScar";
        Object.Destroy(mark.GetComponent<Collider>());
        var mr = mark.GetComponent<MeshRenderer>();
        mr.sharedMaterial = Mat();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mark.transform.SetParent(best.transform, true);
        // Lifted 2 mm off the skin, facing out, at a random roll.
        mark.transform.SetPositionAndRotation(at + n * 0.002f,
            Quaternion.LookRotation(-n) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
        float size = Mathf.Clamp(0.025f * amount, 0.015f, 0.06f) * Random.Range(0.8f, 1.2f);
        var ls = best.transform.lossyScale;
        mark.transform.localScale = new Vector3(size, size * Random.Range(0.6f, 1f), 1f) / Mathf.Max(Mathf.Abs(ls.x), 0.0001f);

        _marks.Enqueue(mark);
        while (_marks.Count > Max)
        {
            var old = _marks.Dequeue();
            if (old != null) Object.Destroy(old);
        }
    }

    /// <summary>A dark, wet hole fading to a bruised rim.</summary>
    private static Material Mat()
    {
        if (_mat != null) return _mat;
        const int size = 32;
        var px = new Color32[size * size];
        float c = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                float lum = Mathf.Lerp(18f, 90f, Mathf.Clamp01(d * 1.4f - 0.2f));
                px[y * size + x] = new Color32((byte)lum, (byte)(lum * 0.08f), (byte)(lum * 0.08f), (byte)(Mathf.Clamp01((1f - d) * 3f) * 235f));
            }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.SetPixels32(px, 0);
        tex.Apply(false, true);
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"));
        _mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Drawn before the blood splats at 3040.
        _mat.renderQueue = 3035;
        if (_mat.HasProperty("_MainTex")) _mat.SetTexture("_MainTex", tex);
        if (_mat.HasProperty("_BaseMap")) _mat.SetTexture("_BaseMap", tex);
        return _mat;
    }
}
