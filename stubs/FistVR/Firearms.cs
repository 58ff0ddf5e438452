// Stand-in for the game's firearm types (FVRFireArm and the gun kinds the plug-in names, clips, magazines,
// chambers, rounds and projectiles): they keep their rounds and record what they were asked to do.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>
    /// Clips and magazines keep their rounds in arrays and lists that fill from index 0 upward and
    /// empty from the top, so the last round added is the first one removed. A clip's AddRound
    /// takes each round's mesh, material and wrapper from the ammo manager AM, so the caliber and
    /// class must be registered there first or those fields stay null. Firearms count recoil
    /// requests and pass their audio events to SM.
    /// </summary>
    public enum FireArmRoundType { a10_7JSH40, a12gaShotgun, a20gaShotgun, a357Magnum, a45_70Govt }
    public enum FireArmRoundClass { FMJ, AP, Buckshot }
    public enum FirearmAudioEventType { MagazineIn, MagazineOut, MagazineInsertRound, MagazineEjectRound }
    public enum FVRFireArmMechanicalAccuracyClass { None, Tight, Loose }
    public enum MuzzleEffectSize { Standard, Large }

    [Serializable]
    public class MuzzleEffect { }

    public class FVRFireArmRecoilProfile : ScriptableObject { }

    public class FVRFirearmAudioSet : ScriptableObject
    {
        public AudioEvent MagazineIn = new AudioEvent();
        public AudioEvent MagazineOut = new AudioEvent();
        public AudioEvent MagazineInsertRound = new AudioEvent();
        public AudioEvent MagazineEjectRound = new AudioEvent();
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public enum MuzzleState { None, Suppressed }

        public FireArmRoundType RoundType;
        public FVRFireArmMagazine Magazine;
        public Transform MuzzlePos;
        public Transform CurrentMuzzle;
        public FVRFirearmAudioSet AudioClipSet;
        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
        public MuzzleState DefaultMuzzleState;
        public FVRFireArmMechanicalAccuracyClass AccuracyClass;
        public FVRFireArmMechanicalAccuracyClass DefaultMuzzleDamping;
        public MuzzleEffectSize DefaultMuzzleEffectSize;
        public MuzzleEffect[] MuzzleEffects;
        public float m_internalMechanicalMOA;
        /// <summary>How many times Recoil was asked for.</summary>
        public int Recoils;

        public Transform GetMuzzle() { return CurrentMuzzle != null ? CurrentMuzzle : MuzzlePos; }

        // No muzzle devices are attached in the stand-in, so they add no drop, drift or spread.
        public float GetCombinedFixedDrop(FVRFireArmMechanicalAccuracyClass accuracyClass) { return 0f; }
        public Vector2 GetCombinedFixedDrift(FVRFireArmMechanicalAccuracyClass accuracyClass) { return Vector2.zero; }
        public float GetCombinedMuzzleDeviceAccuracy() { return 0f; }

        /// <summary>
        /// These three checks always give false in this stub, whereas the game works them out from
        /// how the gun is being held.
        /// </summary>
        public bool IsTwoHandStabilized() { return false; }
        public bool IsForegripStabilized() { return false; }
        public bool IsShoulderStabilized() { return false; }

        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized,
            FVRFireArmRecoilProfile overrideprofile, float verticalMult)
        {
            Recoils++;
        }

        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod)
        {
            AudioEvent ev = eType == FirearmAudioEventType.MagazineIn ? AudioClipSet.MagazineIn
                : eType == FirearmAudioEventType.MagazineOut ? AudioClipSet.MagazineOut
                : eType == FirearmAudioEventType.MagazineInsertRound ? AudioClipSet.MagazineInsertRound
                : AudioClipSet.MagazineEjectRound;
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, ev, transform.position);
        }

        /// <summary>Lets go of the magazine, which keeps its world pose.</summary>
        public void EjectMag(bool PhysicalRelease)
        {
            if (Magazine == null) { return; }
            Magazine.transform.SetParent(null, true);
            Magazine = null;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
        public int m_fireSelectorMode;
    }

    public class TubeFedShotgun : FVRFireArm
    {
        public FVRFireArmReloadTriggerWell ReloadTriggerWell;
    }

    public class LeverActionFirearm : FVRFireArm
    {
        public Transform LoadingGate;
    }

    public class FVRFireArmReloadTriggerWell : MonoBehaviour { }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public int NumProjectiles = 1;
        public float ProjectileSpread;
        public GameObject BallisticProjectilePrefab;
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public float ChamberVelocityMultiplier = 1f;
        /// <summary>The round in the chamber, or null.</summary>
        public FVRFireArmRound m_round;

        public bool IsFull { get { return m_round != null; } }
        public FVRFireArmRound GetRound() { return m_round; }
    }

    public class BallisticProjectile : MonoBehaviour
    {
        public float MuzzleVelocityBase = 300f;
        /// <summary>What Fire was called with; Fired stays false until then.</summary>
        public bool Fired;
        public float FiredVelocity;
        public FVRFireArm FiredFrom;

        public void Fire(float muzzleVelocity, Vector3 firingDir, FVRFireArm firearm, bool isPlayerFired)
        {
            Fired = true;
            FiredVelocity = muzzleVelocity;
            FiredFrom = firearm;
        }
    }

    public class FVRFireArmClipInterface : FVRInteractiveObject
    {
        public FVRFireArmClip Clip;
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        [Serializable]
        public class FVRLoadedRound
        {
            public FireArmRoundClass LR_Class;
            public Mesh LR_Mesh;
            public Material LR_Material;
            public FVRObject LR_ObjectWrapper;
            public GameObject LR_ProjectilePrefab;
        }

        [Serializable]
        public class LoadingPattern
        {
            public FireArmRoundClass[] Classes;
        }

        public FireArmRoundType RoundType;
        public int m_capacity;
        public int m_numRounds;
        public FVRLoadedRound[] LoadedRounds;
        public LoadingPattern DefaultLoadingPattern;
        public FVRFireArmClipInterface Interface;
        public GameObject[] DisplayBullets;
        public MeshFilter[] DisplayMeshFilters;
        public Renderer[] DisplayRenderers;
        public Transform RoundEjectionPos;
        public bool IsDropInLoadable;
        public AudioEvent AffixClip = new AudioEvent();
        public AudioEvent RemoveClip = new AudioEvent();
        public AudioEvent LoadFromClipToMag = new AudioEvent();

        public override void Awake()
        {
            base.Awake();
            if (LoadedRounds == null) { LoadedRounds = new FVRLoadedRound[m_capacity]; }
        }

        /// <summary>Puts a round of the clip's caliber on top, with the ammo manager's mesh, material and wrapper.</summary>
        public void AddRound(FireArmRoundClass rClass, bool makeSound, bool updateDisplay)
        {
            if (m_numRounds >= m_capacity || m_numRounds >= LoadedRounds.Length) { return; }
            LoadedRounds[m_numRounds++] = new FVRLoadedRound
            {
                LR_Class = rClass,
                LR_Mesh = AM.GetRoundMesh(RoundType, rClass),
                LR_Material = AM.GetRoundMaterial(RoundType, rClass),
                LR_ObjectWrapper = AM.GetRoundSelfPrefab(RoundType, rClass)
            };
            if (updateDisplay) { UpdateBulletDisplay(); }
        }

        /// <summary>Takes the top round off and gives its class.</summary>
        public FireArmRoundClass RemoveRoundReturnClass()
        {
            FVRLoadedRound round = LoadedRounds[--m_numRounds];
            LoadedRounds[m_numRounds] = null;
            UpdateBulletDisplay();
            return round.LR_Class;
        }

        /// <summary>Shows one display bullet per loaded round, with that round's mesh and material.</summary>
        public void UpdateBulletDisplay()
        {
            if (DisplayBullets == null) { return; }
            for (int i = 0; i < DisplayBullets.Length; i++)
            {
                if (DisplayBullets[i] == null) { continue; }
                bool shown = i < m_numRounds;
                DisplayBullets[i].SetActive(shown);
                FVRLoadedRound round = shown && LoadedRounds != null && i < LoadedRounds.Length ? LoadedRounds[i] : null;
                if (round == null) { continue; }
                if (DisplayMeshFilters != null && i < DisplayMeshFilters.Length && DisplayMeshFilters[i] != null && round.LR_Mesh != null)
                {
                    DisplayMeshFilters[i].mesh = round.LR_Mesh;
                }
                if (DisplayRenderers != null && i < DisplayRenderers.Length && DisplayRenderers[i] != null && round.LR_Material != null)
                {
                    DisplayRenderers[i].sharedMaterial = round.LR_Material;
                }
            }
        }
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public int m_capacity;
        public int m_numRounds;
        /// <summary>The class of each round held, bottom first.</summary>
        public List<FireArmRoundClass> LoadedRounds = new List<FireArmRoundClass>();
        public bool IsIntegrated;
        public bool IsInfinite;

        public bool IsFull() { return m_numRounds >= m_capacity; }
        public bool HasARound() { return m_numRounds > 0; }

        public void AddRound(FireArmRoundClass rClass, bool makeSound, bool updateDisplay)
        {
            if (IsFull()) { return; }
            LoadedRounds.Add(rClass);
            m_numRounds++;
        }

        public void RemoveRound()
        {
            if (!HasARound()) { return; }
            m_numRounds--;
            if (LoadedRounds.Count > 0) { LoadedRounds.RemoveAt(LoadedRounds.Count - 1); }
        }
    }
}
