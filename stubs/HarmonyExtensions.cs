// Stand-in of the loader's Harmony build: its UnpatchSelf, which Lib.Harmony lacks, handed on to
// UnpatchAll with the instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
