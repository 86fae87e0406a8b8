using UnityEngine;

namespace TimelineClones;

internal static class GoreAudio
{
    private const int Rate = 22050;
    private static AudioClip _snap;

    /// <summary>A bone crack at a point, played once.</summary>
    internal static void Snap(Vector3 at)
    {
        if (_snap == null) _snap = Crack();
        var go = new GameObject("Gore_Snap");
        go.transform.position = at;
        var src = go.AddComponent<AudioSource>();
        src.clip = _snap;
        src.spatialBlend = 1f;
        src.minDistance = 1f;
        src.maxDistance = 25f;
        src.pitch = Random.Range(0.9f, 1.15f);
        src.Play();
        Object.Destroy(go, _snap.length / src.pitch + 0.1f);
    }

    /// <summary>
    /// 0.18 s: a sharp click of high-passed noise, two splinters 22 and 50 ms later, and a dull
    /// 180 Hz knock under them.
    /// </summary>
    private static AudioClip Crack()
    {
        int n = (int)(Rate * 0.18f);
        var d = new float[n];
        uint seed = 9151;
        float last = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            seed = seed * 1664525u + 1013904223u;
            float white = ((seed >> 9) & 0x7FFFFF) / 8388608f * 2f - 1f;
            // The difference of two samples keeps the highs: a dry crack, not a hiss.
            float high = white - last;
            last = white;
            float env = Mathf.Exp(-t * 80f)
                + (t > 0.022f ? 0.5f * Mathf.Exp(-(t - 0.022f) * 140f) : 0f)
                + (t > 0.05f ? 0.3f * Mathf.Exp(-(t - 0.05f) * 160f) : 0f);
            float knock = Mathf.Sin(2f * Mathf.PI * 180f * t) * Mathf.Exp(-t * 40f);
            d[i] = Mathf.Clamp(high * env * 0.6f + knock * 0.5f, -1f, 1f);
        }
        var clip = AudioClip.Create("Gore_Snap", n, 1, Rate, false);
        clip.SetData(d, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }
}
