/*
 * Postfix hook that passes the patched Gun instance to GunJamMod.AfterFire and swallows any
 * exception it throws.
 */
using Il2CppSLZ.Marrow;

namespace GunJam
{
    internal static class GunOnFirePatch
    {
        private static void Postfix(Gun __instance)
        {
            try
            {
                GunJamMod.AfterFire(__instance);
            }
            catch
            {
            }
        }
    }
}
