using MelonLoader;

[assembly: MelonInfo(typeof(Selvetor.IxvaVel), Selvetor.IxvaVel.Title, Selvetor.IxvaVel.Version, "selrobex")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
