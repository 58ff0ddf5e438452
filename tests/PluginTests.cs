/*
 * Checks plugin start-up. Adding the plugin component to a manager object should name its logger,
 * apply a Harmony patch from the plugin's own assembly, and queue a direct load of the
 * newspeedloader bundle from the folder that holds that assembly.
 */
using System.IO;
using Dravirix.New_Universal_Speedloader;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginTests : World
    {
        [Fact]
        public void StartSetsLoggerPatchesAndRegistersTheBundleFromItsOwnFolder()
        {
            new GameObject("BepInEx_Manager").AddComponent<New_Universal_SpeedloaderPlugin>();

            Assert.Equal("New_Universal_Speedloader", New_Universal_SpeedloaderPlugin.Logger.SourceName);
            // The last entries of Patched and DirectLoads are read as the ones this start-up
            // added.
            HarmonyLib.Harmony patched = HarmonyLib.Harmony.Patched[HarmonyLib.Harmony.Patched.Count - 1];
            Assert.Equal(typeof(New_Universal_SpeedloaderPlugin).Assembly, patched.Assembly);
            OtherLoader.OtherLoader.DirectLoad load = OtherLoader.OtherLoader.DirectLoads[OtherLoader.OtherLoader.DirectLoads.Count - 1];
            Assert.Equal(Path.GetDirectoryName(typeof(New_Universal_SpeedloaderPlugin).Assembly.Location), load.FolderPath);
            Assert.Equal("Dravirix.New_Universal_Speedloader", load.Guid);
            Assert.Equal("newspeedloader", load.LoadAny);
        }
    }
}
