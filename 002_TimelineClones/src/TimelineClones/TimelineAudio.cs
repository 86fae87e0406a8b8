/*
 * Patches Timeline's voice and reference-track playback through Harmony so audio drifts further
 * from the playhead before being resynced, and keeps voice pitch close to the playhead. Install
 * finds the targets by reflection and adds each patch only when its method is found. The
 * transpilers replace 0.1 literals in the target code with JumpWhenOff and log how many they
 * found. The voice postfix, installed only when the voiceSource field exists, sets the pitch to
 * the time scale and shifts it by 3% while the clip drifts.
 */
namespace TimelineClones
{
    internal static class TimelineAudio
    {
        /// <summary>
        /// Value written into the patched code in place of its 0.1 limits.
        /// </summary>
        private const float JumpWhenOff = 0.35f;
        /// <summary>
        /// Drift above which nudging starts; once nudging, it goes on until drift falls to
        /// NudgeUntil, so the pitch does not flip every frame.
        /// </summary>
        private const float NudgeFrom = 0.06f;
        private const float NudgeUntil = 0.02f;

        /// <summary>
        /// Relative pitch change while nudging: 3% slower or faster.
        /// </summary>
        private const float Nudge = 0.03f;

        internal static void Install()
        {
            // Looked up as instance or static; stays null when missing.
            _voiceField = typeof(Timeline.WorldRecording.Recorders.RigmanagerRecorder)
                .GetField("voiceSource", global::System.Reflection.BindingFlags.Instance
                                       | global::System.Reflection.BindingFlags.Static
                                       | global::System.Reflection.BindingFlags.NonPublic);

            var voice = global::HarmonyLib.AccessTools.Method(
                typeof(Timeline.WorldRecording.Recorders.RigmanagerRecorder),
                "UpdateVoiceSource");
            if (voice != null)
            {
                Selvetor.Patches.Add("clones-voice-sync", h => h.Patch(voice,
                    postfix: _voiceField != null ? Hook("AfterVoice") : null,
                    transpiler: Hook("VoiceCode")));
            }

            var update = global::HarmonyLib.AccessTools.Method(
                typeof(Timeline.WorldRecording.WorldPlayer), "Update");
            if (update != null)
            {
                Selvetor.Patches.Add("clones-track-sync", h => h.Patch(update, transpiler: Hook("TrackCode")));
            }
        }

        /// <summary>
        /// Resolves a private static method of this class by name for Harmony.
        /// </summary>
        private static global::HarmonyLib.HarmonyMethod Hook(string name)
            => new global::HarmonyLib.HarmonyMethod(
                typeof(TimelineAudio).GetMethod(name,
                    global::System.Reflection.BindingFlags.NonPublic
                    | global::System.Reflection.BindingFlags.Static));

        private static global::System.Collections.Generic.IEnumerable<global::HarmonyLib.CodeInstruction> VoiceCode(
            global::System.Collections.Generic.IEnumerable<global::HarmonyLib.CodeInstruction> code)
        {
            var ins = new global::System.Collections.Generic.List<global::HarmonyLib.CodeInstruction>(code);
            var patched = 0;
            foreach (var i in ins)
            {
                // Every double literal of 0.1 is replaced; the log line reports whether exactly
                // one was found.
                if (i.opcode != global::System.Reflection.Emit.OpCodes.Ldc_R8) continue;
                if (!(i.operand is double d)) continue;
                if (global::System.Math.Abs(d - 0.1) > 0.000001) continue;
                i.operand = (double)JumpWhenOff;
                patched++;
            }
            ClonesMod.Log.Msg(patched == 1
                ? "Timeline voices: jump limit widened"
                : $"Timeline voices: unexpected code ({patched} limits found), left as is");
            return ins;
        }

        private static global::System.Collections.Generic.IEnumerable<global::HarmonyLib.CodeInstruction> TrackCode(
            global::System.Collections.Generic.IEnumerable<global::HarmonyLib.CodeInstruction> code)
        {
            var ins = new global::System.Collections.Generic.List<global::HarmonyLib.CodeInstruction>(code);
            var limits = new global::System.Collections.Generic.List<global::HarmonyLib.CodeInstruction>();
            foreach (var i in ins)
            {
                if (i.opcode != global::System.Reflection.Emit.OpCodes.Ldc_R4) continue;
                if (!(i.operand is float f)) continue;
                if (global::UnityEngine.Mathf.Abs(f - 0.1f) >= 0.00001f) continue;
                limits.Add(i);
            }
            // Only the second of exactly two 0.1f float literals is widened; any other count
            // leaves the code unchanged.
            if (limits.Count == 2) limits[1].operand = JumpWhenOff;
            ClonesMod.Log.Msg(limits.Count == 2
                ? "Timeline reference track: jump limit widened"
                : $"Timeline reference track: unexpected code ({limits.Count} limits found), left as is");
            return ins;
        }

        // Keeps the voice's pitch keyed to the time scale and nudges it slightly faster or
        // slower while the clip drifts from the playhead.
        private static void AfterVoice(Timeline.WorldRecording.Recorders.RigmanagerRecorder __instance)
        {
            // Exceptions are swallowed so the postfix cannot break the recorder's update.
            try
            {
                var voice = _voiceField.GetValue(__instance) as global::UnityEngine.AudioSource;
                if (voice == null || !voice.isPlaying) return;
                var speed = global::UnityEngine.Time.timeScale;
                // Positive d means the clip is ahead of the playhead.
                var d = voice.time - Timeline.WorldRecording.WorldPlayer.playHead;
                // A pitch off the time scale by more than 0.005 means a nudge is in progress.
                var nudging = global::UnityEngine.Mathf.Abs(voice.pitch - speed) > 0.005f;
                var target = speed;
                // Example: speed 1, d 0.08 gives target 0.97; nudging with d 0.03 keeps 0.97; at d
                // 0.015 the target returns to 1.
                if (global::UnityEngine.Mathf.Abs(d) > (nudging ? NudgeUntil : NudgeFrom))
                {
                    target = speed * (d > 0f ? 1f - Nudge : 1f + Nudge);
                }
                // Pitch is written only when it differs by more than 0.001.
                if (global::UnityEngine.Mathf.Abs(voice.pitch - target) > 0.001f) voice.pitch = target;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null when the field is missing, in which case the postfix is not installed.
        /// </summary>
        private static global::System.Reflection.FieldInfo _voiceField;
    }
}
