// Stand-in for the game's managers and scene services (GM, SM sound, AM ammo, FXM effects, PM materials, the scene
// settings, player body, movement manager, options and damage): plain state a host sets, and a record of what
// was asked of the sound and effect managers for a host to read. Nothing is played or spawned.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>
    /// Static managers hold plain lists and dictionaries that a host fills or reads. SM and FXM add
    /// one record per call but keep only some of its arguments: PlayImpactSound drops the pool type
    /// and distance limit, and SpawnImpactEffect drops forward and parent. AM maps each caliber and
    /// class to the display mesh, material and wrapper that clips look up, and gives null for any
    /// pair that was never registered. Nothing here clears the SM and FXM records; AM.Clear empties
    /// only the ammo tables.
    /// </summary>
    public enum FVRPooledAudioType { GenericClose, Impact }
    public enum ImpactType { Knife }
    public enum MatSoundType { Metal, HardSurface, Wood }
    public enum AudioImpactIntensity { Medium, Hard }
    public enum BallisticImpactEffectType { None, Sparks }
    public enum BulletHoleDecalType { None, Metal }
    public enum ImpactEffectMagnitude { Small, Medium }

    [Serializable]
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
        public Vector2 VolumeRange = new Vector2(1f, 1f);
        public Vector2 PitchRange = new Vector2(1f, 1f);
    }

    public class MatDef : ScriptableObject
    {
        public MatSoundType SoundType;
        public BallisticImpactEffectType ImpactEffectType;
        public BulletHoleDecalType BulletHoleType;
    }

    public class PMat : MonoBehaviour
    {
        public MatDef MatDef;
    }

    public static class PM
    {
        public static MatDef DefaultMatDef;
    }

    public class Damage
    {
        public enum DamageClass { Abstract, Projectile }

        public DamageClass Class;
        public float Dam_TotalKinetic, Dam_Blunt, Dam_Piercing, Dam_Thermal, Dam_TotalEnergetic;
        public Vector3 point, hitNormal, strikeDir;
        public float damageSize;
        public int Source_IFF;
    }

    public interface IFVRDamageable
    {
        void Damage(Damage dam);
    }

    public class FVRSceneSettings
    {
        public delegate void ShotFired(FVRFireArm firearm);
        public event ShotFired ShotFiredEvent;

        public void OnShotFired(FVRFireArm firearm)
        {
            if (ShotFiredEvent != null) { ShotFiredEvent(firearm); }
        }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public int PlayerIFF;
        /// <summary>The intensity of each visible event.</summary>
        public readonly List<float> VisibleEvents = new List<float>();

        public int GetPlayerIFF() { return PlayerIFF; }
        public void VisibleEvent(float intensity) { VisibleEvents.Add(intensity); }
    }

    public class FVRMovementManager
    {
        public FVRViveHand[] Hands = new FVRViveHand[0];
    }

    public class SimulationOptions
    {
        public enum HitDecals { None, AllHits }
        public HitDecals HitDecalMode2 = HitDecals.AllHits;
    }

    public class GameOptions
    {
        public SimulationOptions SimulationOptions = new SimulationOptions();
    }

    public static class GM
    {
        public static FVRSceneSettings CurrentSceneSettings = new FVRSceneSettings();
        public static FVRPlayerBody CurrentPlayerBody;
        public static GameOptions Options = new GameOptions();
        public static FVRMovementManager CurrentMovementManager = new FVRMovementManager();
    }

    public static class SM
    {
        public record Sound(string Method, AudioEvent Event, Vector3 Position, ImpactType Impact = default,
            MatSoundType Mat = default, AudioImpactIntensity Intensity = default);

        /// <summary>Every sound asked for, in order.</summary>
        public static readonly List<Sound> Sounds = new List<Sound>();

        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent ClipSet, Vector3 pos)
        {
            Sounds.Add(new Sound("PlayCoreSound", ClipSet, pos));
        }

        public static void PlayGenericSound(AudioEvent ClipSet, Vector3 pos)
        {
            Sounds.Add(new Sound("PlayGenericSound", ClipSet, pos));
        }

        public static void PlayImpactSound(ImpactType impactType, MatSoundType matType, AudioImpactIntensity impactIntensity,
            Vector3 pos, FVRPooledAudioType poolType, float distLimit)
        {
            Sounds.Add(new Sound("PlayImpactSound", null, pos, impactType, matType, impactIntensity));
        }
    }

    public static class FXM
    {
        public record Decal(BulletHoleDecalType Type, Vector3 Point, Vector3 Normal, float Scale);
        public record Impact(Vector3 Point, Vector3 Normal, int EffectIndex, ImpactEffectMagnitude Magnitude, bool Tinted, Color Color);

        public static readonly List<Decal> Decals = new List<Decal>();
        public static readonly List<Impact> Impacts = new List<Impact>();

        public static void SpawnBulletDecal(BulletHoleDecalType type, Vector3 point, Vector3 normal, float scale)
        {
            Decals.Add(new Decal(type, point, normal, scale));
        }

        public static void SpawnImpactEffect(Vector3 point, Vector3 normal, int effectIndex, ImpactEffectMagnitude magnitude,
            bool forward, bool tinted, Color color, Transform parent)
        {
            Impacts.Add(new Impact(point, normal, effectIndex, magnitude, tinted, color));
        }
    }

    /// <summary>The ammo manager: the calibers, classes, round meshes, materials and prefabs a host registers.</summary>
    public static class AM
    {
        public static readonly List<FireArmRoundType> STypeList = new List<FireArmRoundType>();
        public static readonly Dictionary<FireArmRoundType, List<FireArmRoundClass>> STypeClassLists =
            new Dictionary<FireArmRoundType, List<FireArmRoundClass>>();
        public static readonly Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRObject>> STypeDic =
            new Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRObject>>();
        static readonly Dictionary<(FireArmRoundType, FireArmRoundClass), (Mesh, Material)> s_display =
            new Dictionary<(FireArmRoundType, FireArmRoundClass), (Mesh, Material)>();

        public static void RegisterRound(FireArmRoundType type, FireArmRoundClass roundClass, Mesh mesh, Material material, FVRObject prefab)
        {
            if (!STypeList.Contains(type))
            {
                STypeList.Add(type);
                STypeClassLists[type] = new List<FireArmRoundClass>();
                STypeDic[type] = new Dictionary<FireArmRoundClass, FVRObject>();
            }
            if (!STypeClassLists[type].Contains(roundClass)) { STypeClassLists[type].Add(roundClass); }
            STypeDic[type][roundClass] = prefab;
            s_display[(type, roundClass)] = (mesh, material);
        }

        public static void Clear()
        {
            STypeList.Clear();
            STypeClassLists.Clear();
            STypeDic.Clear();
            s_display.Clear();
        }

        public static Mesh GetRoundMesh(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return s_display.TryGetValue((type, roundClass), out var d) ? d.Item1 : null;
        }

        public static Material GetRoundMaterial(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return s_display.TryGetValue((type, roundClass), out var d) ? d.Item2 : null;
        }

        public static FVRObject GetRoundSelfPrefab(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return STypeDic.TryGetValue(type, out var byClass) && byClass.TryGetValue(roundClass, out FVRObject o) ? o : null;
        }

        /// <summary>Muzzle velocity scale for a barrel length; the stand-in has no barrel tables, so it is 1.</summary>
        public static float GetChamberVelMult(FireArmRoundType type, float chamberToMuzzleDistance) { return 1f; }
    }
}
