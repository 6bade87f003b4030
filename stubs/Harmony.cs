// Stand-in for the one member that src/ calls on the loader's own build of Harmony and that the
// real Lib.Harmony package lacks: UnpatchSelf, which hands on to Lib.Harmony's UnpatchAll for the
// instance's own id, so only this instance's patches are removed.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
