/*
 * Registers on/off and strength preferences for three camera-lens effects, shows them as toggles
 * and sliders on a menu page, and drives Overlay and FaceBlur every late update. The preference
 * entries are created in OnInitializeMelon, and OnLateInitializeMelon reads them with
 * null-forgiving access, so it relies on that order. Each menu change writes its entry and saves
 * the whole category to file at once. Each effect's tick is wrapped in its own try, so an
 * exception in Overlay still lets FaceBlur run that frame, and the warnings are throttled.
 */
using System;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace LensFx;

/// <summary>
/// Fake camera-lens effects: lens flare off lights,
/// dust and smudges on the lens lit up by bright lights, and pixels that follow
/// other people's faces. Off by default.
/// </summary>
public class LensFxMod : SelvetorModule
{
    public override string Name => "Lens FX";

    internal static MelonLogger.Instance? Log;
    private static MelonPreferences_Category? _prefs;

    internal static MelonPreferences_Entry<bool>?  Flare;
    internal static MelonPreferences_Entry<bool>?  Dirt;
    internal static MelonPreferences_Entry<bool>?  Blur;
    internal static MelonPreferences_Entry<float>? FlareStrength;
    internal static MelonPreferences_Entry<float>? DirtAmount;
    internal static MelonPreferences_Entry<float>? FaceSize;

    /// <summary>
    /// Unscaled time before which further tick errors are not logged; it starts at zero, so the
    /// first error is always logged.
    /// </summary>
    private static float _nextError;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("LensFx");
        Flare        = _prefs.CreateEntry("LensFlare",     false, "Lights you can see flare in the lens");
        FlareStrength = _prefs.CreateEntry("FlareStrength", 1f,  "How strong lens flare is");
        Dirt         = _prefs.CreateEntry("DirtyLens",     false, "Smudges, dust and scratches on the lens, lit up by bright lights");
        DirtAmount   = _prefs.CreateEntry("DirtAmount",    1f,    "How dirty the lens is");
        Blur         = _prefs.CreateEntry("BlurFaces",     false, "Bodycam-style pixels that follow other people's faces");
        FaceSize     = _prefs.CreateEntry("FaceSize",      1f,    "How much of the head the pixels cover");

        // Every level load is passed to Overlay first and then FaceBlur; an exception there is not
        // caught here.
        BoneLib.Hooking.OnLevelLoaded += _ => { Overlay.OnLevelLoaded(); FaceBlur.OnLevelLoaded(); };
    }

    public override void OnLateInitializeMelon()
    {
        var page = IxvaVel.Menu.CreatePage("Lens FX", new Color(0.6f, 0.8f, 1f), 0, true);

        page.CreateBool("Lens Flare", Color.white, Flare!.Value, v => { Flare.Value = v; Save(); });
        // The slider starts at the saved value and moves in 0.25 steps between 0.25 and 3; a saved
        // value outside that range is used as it is.
        page.CreateFloat("Flare Strength", Color.white, FlareStrength!.Value, 0.25f, 0.25f, 3f,
            v => { FlareStrength.Value = v; Save(); });

        page.CreateBool("Dirty Lens", Color.white, Dirt!.Value, v => { Dirt.Value = v; Save(); });
        page.CreateFloat("Dirt Amount", Color.white, DirtAmount!.Value, 0.25f, 0.25f, 2f,
            v => { DirtAmount.Value = v; Save(); });

        page.CreateBool("Pixelate Faces", Color.white, Blur!.Value, v => { Blur.Value = v; Save(); });
        // Here the step is 0.25 but the minimum is 0.5, so 0.5, 0.75 … 3.
        page.CreateFloat("Face Cover Size", Color.white, FaceSize!.Value, 0.25f, 0.5f, 3f,
            v => { FaceSize.Value = v; Save(); });
    }

    private static void Save() => _prefs!.SaveToFile(false);

    public override void OnLateUpdate()
    {
        try { Overlay.Tick(); } catch (Exception e) { Warn(e); }
        try { FaceBlur.Tick(); } catch (Exception e) { Warn(e); }
    }

    private static void Warn(Exception e)
    {
        // If an error is logged at t=12, any error before t=22 is dropped. Unscaled time keeps the
        // window at ten real seconds under pause or slow motion.
        if (Time.unscaledTime < _nextError) return;
        _nextError = Time.unscaledTime + 10f;
        Log!.Warning("Lens FX: " + e.Message);
    }
}
