// Stand-in for HarmonyX's Harmony.CreateAndPatchAll, which is not served: the patching is handed on to
// Lib.Harmony's PatchAll. Each patched assembly is kept for a host to read.
extern alias LibHarmony;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public class Harmony
    {
        public static readonly List<Harmony> Patched = new List<Harmony>();

        Harmony(string id, Assembly assembly) { Id = id; Assembly = assembly; }

        public string Id { get; }
        public Assembly Assembly { get; }

        public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
        {
            new LibHarmony::HarmonyLib.Harmony(harmonyInstanceId).PatchAll(assembly);
            Harmony harmony = new Harmony(harmonyInstanceId, assembly);
            Patched.Add(harmony);
            return harmony;
        }
    }
}
