// Stand-in for HarmonyX's two calls that the plugin makes, over Lib.Harmony, which does the real patching. Not HarmonyX.
using System;

namespace HarmonyLib;

public static class HarmonyXCalls
{
    extension(Harmony harmony)
    {
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
        {
            Harmony created = new(harmonyInstanceId);
            created.CreateClassProcessor(type).Patch();
            return created;
        }

        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }
}
