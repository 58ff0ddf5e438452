using System.IO;
using System.Reflection;
using FistVR;			       // for most things in-game (e.g., FVRFireArm, and the like)
using UnityEngine; 	           // for all most all Unity stuff (e.g., transforms, gameobjects, and the like)
using OtherLoader;
using HarmonyLib;
using BepInEx;
using System.ComponentModel;

namespace Dravirix.New_Universal_Speedloader
{
	/// <summary>
	/// BepInEx loads this plugin only inside h3vr.exe, and only after OtherLoader 1.3.0 or newer is
	/// present, so the OtherLoader call below can be made from Awake.
	/// </summary>
	[BepInPlugin("Dravirix.New_Universal_Speedloader", "New_Universal_Speedloader", "1.0.0")]
	[BepInProcess("h3vr.exe")]
	[BepInDependency("h3vr.otherloader", "1.3.0")]
	[Description("Built with MeatKit")]
	public class New_Universal_SpeedloaderPlugin : BaseUnityPlugin
	{	
		// Create a static BasePath variable, used later to load external files
		private static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		/// <summary>
		/// The "new" keyword hides the inherited Logger so static code in this assembly can log; it
		/// stays null until Awake runs.
		/// </summary>
		internal static new BepInEx.Logging.ManualLogSource Logger;

        public New_Universal_SpeedloaderPlugin()
        {
        }

		// Awake is called when your plugin is created. Use this to set up your mod.
        void Awake()
        {
			// This must be set before LoadAssets so any patch that logs during patching finds a
			// logger.
			Logger = base.Logger;
			// Patches are applied before the direct load is registered, so they are in place
			// before OtherLoader spawns any of the speedloader items.
			LoadAssets();
		}

		// Anything called in this will be run on awake. Often used to register objects to the game.
		private void LoadAssets()
		{

			//Harmony patching       
			Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), "Dravirix.New_Universal_Speedloader");

                        //Universal speedloaders
                        OtherLoader.OtherLoader.RegisterDirectLoad(BasePath,
                          "Dravirix.New_Universal_Speedloader",
                           "",
                           "",
                           "newspeedloader",
                           "");

                }
                
        }
	}
