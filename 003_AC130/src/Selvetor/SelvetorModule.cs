namespace Selvetor;

/// <summary>
/// One mod inside "IxvaVel".
/// </summary>
public abstract class SelvetorModule
{
    /// <summary>
    /// The orchestrator compares this with the list label when it checks crash history.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>Set by the orchestrator before OnInitializeMelon.</summary>
    public MelonLoader.MelonLogger.Instance LoggerInstance { get; internal set; }

    /// <summary>Optional: patch with this.</summary>
    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

    /// <summary>Stand-in for MelonBase.RegisteredMelons (not a SelvetorModule).</summary>
    public static System.Collections.Generic.IReadOnlyList<MelonLoader.MelonBase> RegisteredMelons =>
        MelonLoader.MelonBase.RegisteredMelons;

    /// <summary>
    /// The orchestrator calls these hooks in list order and catches anything thrown, so one failing
    /// module does not stop the rest.
    /// </summary>
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLateUpdate() { }
}
