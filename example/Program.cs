// Does the hosts' part and no more: the BepInEx loader creates the plug-in, then, in place of the asset bundle
// OtherLoader would load, plain objects stand for a speedloader, a tube-fed shotgun and the hand holding the
// loader, and frames run as the hand docks the loader and pushes the rounds into the magazine.
using System;
using Dravirix;
using Dravirix.New_Universal_Speedloader;
using FistVR;
using UnityEngine;

static class Program
{
    const float Dt = 1f / 90f;

    static int Main()
    {
        // BepInEx: the plug-in is a component on a game object, so its Awake runs.
        new GameObject("BepInEx_Manager").AddComponent<New_Universal_SpeedloaderPlugin>();
        Console.WriteLine("Plug-in started");
        Console.WriteLine("  logger: " + (New_Universal_SpeedloaderPlugin.Logger != null ? New_Universal_SpeedloaderPlugin.Logger.SourceName : "not set"));
        foreach (HarmonyLib.Harmony h in HarmonyLib.Harmony.Patched)
        {
            Console.WriteLine("  Harmony patched " + h.Assembly.GetName().Name + " as " + h.Id);
        }
        foreach (OtherLoader.OtherLoader.DirectLoad load in OtherLoader.OtherLoader.DirectLoads)
        {
            Console.WriteLine("  OtherLoader direct load: bundle '" + load.LoadAny + "' under guid " + load.Guid + " from " + load.FolderPath);
        }

        // The game's ammo manager knows the 12 gauge shell the loader was modelled around.
        Mesh shellMesh = new Mesh { name = "Shell12ga", bounds = new Bounds(Vector3.zero, new Vector3(0.0225f, 0.0225f, 0.0625f)) };
        FVRObject shellWrapper = new FVRObject { ItemID = "Shell12gaBuckshot", RoundType = FireArmRoundType.a12gaShotgun };
        AM.RegisterRound(FireArmRoundType.a12gaShotgun, FireArmRoundClass.Buckshot, shellMesh,
            new Material(Shader.Find("Standard")) { name = "Shell" }, shellWrapper);

        // The speedloader as its prefab would have it, holding three shells.
        GameObject loader = new GameObject("UniversalSpeedloader");
        loader.SetActive(false);
        UniversalSpeedloaderClip clip = loader.AddComponent<UniversalSpeedloaderClip>();
        loader.AddComponent<NewSpeedloaderSystem>();
        loader.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.04f, 0.3f);
        Child("Handle", loader.transform, new Vector3(0f, 0f, -0.12f));
        Child("Point_End", loader.transform, new Vector3(0f, 0f, 0.15f));
        Child("Point_Base", loader.transform, new Vector3(0f, 0f, -0.1f));
        Child("Tube", loader.transform, new Vector3(0f, 0f, 0.03f));
        clip.m_capacity = 4;
        clip.RoundType = FireArmRoundType.a12gaShotgun;
        clip.DisplayBullets = new GameObject[4];
        clip.DisplayMeshFilters = new MeshFilter[4];
        clip.DisplayRenderers = new Renderer[4];
        for (int i = 0; i < 4; i++)
        {
            GameObject bullet = Child("Bullet", loader.transform, new Vector3(0f, 0f, 0.12f - i * 0.0625f)).gameObject;
            clip.DisplayBullets[i] = bullet;
            clip.DisplayMeshFilters[i] = bullet.AddComponent<MeshFilter>();
            clip.DisplayRenderers[i] = bullet.AddComponent<MeshRenderer>();
        }
        clip.LoadedRounds = new FVRFireArmClip.FVRLoadedRound[4];
        for (int i = 0; i < 3; i++) { clip.AddRound(FireArmRoundClass.Buckshot, false, true); }
        loader.SetActive(true);

        // A tube-fed shotgun of the same gauge, its integrated tube empty, its reload well under the receiver.
        GameObject gunObject = new GameObject("Shotgun");
        gunObject.SetActive(false);
        TubeFedShotgun gun = gunObject.AddComponent<TubeFedShotgun>();
        gun.RoundType = FireArmRoundType.a12gaShotgun;
        gun.MuzzlePos = Child("Muzzle", gunObject.transform, new Vector3(0f, 0f, 0.6f));
        gun.Magazine = Child("Magazine", gunObject.transform, new Vector3(0f, -0.03f, 0.3f)).gameObject.AddComponent<FVRFireArmMagazine>();
        gun.Magazine.IsIntegrated = true;
        gun.Magazine.m_capacity = 6;
        Transform well = Child("ReloadWell", gunObject.transform, new Vector3(0f, -0.05f, 0.1f));
        gun.ReloadTriggerWell = well.gameObject.AddComponent<FVRFireArmReloadTriggerWell>();
        well.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.03f, 0.08f);
        gunObject.SetActive(true);

        // The hand that holds the loader, and the other hand.
        FVRViveHand hand = new GameObject("RightHand").AddComponent<FVRViveHand>();
        FVRViveHand otherHand = new GameObject("LeftHand").AddComponent<FVRViveHand>();
        hand.OtherHand = otherHand;
        otherHand.OtherHand = hand;
        hand.CurrentInteractable = clip;
        clip.m_hand = hand;

        Console.WriteLine("Speedloader spawned: " + Rounds(clip, gun));

        // The hand brings the loader nose first to the port, tilted 45 degrees up into it, then pushes along it.
        Vector3 axis = new Vector3(0f, 1f, 1f).normalized;
        Vector3 dockedGrip = well.position - axis * 0.15f;
        Quaternion holdRotation = Quaternion.LookRotation(axis);
        int frame = 0;
        bool docked = false;
        int lastCount = clip.m_numRounds;
        for (float travel = -0.3f; travel <= 0.11f; travel += 0.005f)
        {
            hand.transform.position = dockedGrip + axis * travel;
            Hold(clip, hand, holdRotation);
            EngineLoop.Step(Dt);
            frame++;
            if (clip.IsPivotLocked && !docked)
            {
                docked = true;
                Console.WriteLine("frame " + frame + ": docked onto the " + gun.name + "'s port");
            }
            if (clip.m_numRounds != lastCount)
            {
                lastCount = clip.m_numRounds;
                Console.WriteLine("frame " + frame + ": " + Rounds(clip, gun));
            }
        }

        // Letting go releases the port.
        clip.m_hand = null;
        hand.CurrentInteractable = null;
        EngineLoop.Step(Dt);
        Console.WriteLine("released: docked " + clip.IsPivotLocked + ", " + Rounds(clip, gun));
        return docked && gun.Magazine.m_numRounds == 3 && clip.m_numRounds == 0 ? 0 : 1;
    }

    static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    // The game's part: a held object follows the hand, or sits at its pivot-lock pose while locked.
    static void Hold(FVRPhysicalObject held, FVRViveHand hand, Quaternion rotation)
    {
        held.transform.position = held.IsPivotLocked ? held.PivotLockPos : hand.transform.position;
        held.transform.rotation = held.IsPivotLocked ? held.PivotLockRot : rotation;
    }

    static string Rounds(FVRFireArmClip clip, FVRFireArm gun)
    {
        return "loader " + clip.m_numRounds + "/" + clip.m_capacity + " " + clip.RoundType
            + ", magazine " + gun.Magazine.m_numRounds + "/" + gun.Magazine.m_capacity;
    }
}
