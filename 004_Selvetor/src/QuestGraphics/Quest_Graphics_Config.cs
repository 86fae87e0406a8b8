/*
 * Defines the option enums for presets, multisample antialiasing, tone mapping and glow.
 */
using MelonLoader;
using UnityEngine;

using URPBloom = UnityEngine.Rendering.Universal.Bloom;

namespace QuestGraphics;

public enum Preset   { Off, Balanced, High, Ultra, Custom }
/// <summary>
/// Each value equals its MSAA sample count, so Off is one sample.
/// </summary>
public enum Msaa     { Off = 1, X2 = 2, X4 = 4 }
public enum ToneMap  { None = 0, Neutral = 1, ACES = 2 }
public enum GlowMode { Off = 0, Auto = 1, On = 2 }
