// Stand-in for UnityEngine.Audio (engine): mixer groups.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
