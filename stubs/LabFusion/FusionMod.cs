// Stand-in for LabFusion (multiplayer): the melon MelonLoader registers.
using MelonLoader;

[assembly: MelonInfo(typeof(LabFusion.FusionMod), "LabFusion", "1.14.2", "Lakatrazz")]

namespace LabFusion;

public class FusionMod : MelonMod
{
    public override void OnUpdate() => Network.Lobby.Pump();
    public override void OnApplicationQuit() => Network.Lobby.Leave();
}
