/*
 * Graphics setting enums; Msaa values equal the sample count, so Off is 1.
 */
namespace QuestGraphics;

public enum GlowMode : int { Off = 0, Auto = 1, On = 2 }

public enum Msaa : int { Off = 1, X2 = 2, X4 = 4 }

public enum Preset : int { Off = 0, Balanced = 1, High = 2, Ultra = 3, Custom = 4 }

public enum ToneMap : int { None = 0, Neutral = 1, ACES = 2 }
