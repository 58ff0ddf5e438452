/*
 * Cycles a closed-bolt weapon through muzzle setups on each simple interaction. It hides all
 * muzzle objects and advances the index, wrapping to zero. It assigns the entry's transform as the
 * weapon's MuzzlePos and copies its state, accuracy and effect settings. Then it shows the entry's
 * object.
 */
using System;
using FistVR;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Dravirix
{
    public class MuzzleSwitch : FVRInteractiveObject
    {
        // Single references
        public ClosedBoltWeapon Weapon;
        public Muzzles[] MuzzlesIndexes;
        public AudioEvent AudEvent_Toggle;

        public int CurMuzzleIndex = 0;

        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, AudEvent_Toggle, GameObject.transform.position);
            for (int index = 0; index < MuzzlesIndexes.Length; index++)
                MuzzlesIndexes[index].MuzzleObject.SetActive(false);
            // Starting from 0, the first click selects entry 1. The array needs at least one
            // entry, and each entry needs a MuzzleObject.
            ++CurMuzzleIndex;
            if (CurMuzzleIndex >= MuzzlesIndexes.Length)
                CurMuzzleIndex = 0;
            Weapon.DefaultMuzzleState = MuzzlesIndexes[CurMuzzleIndex].MuzzleState;
            // Here the weapon's MuzzlePos is repointed to the entry's own transform.
            Weapon.MuzzlePos = MuzzlesIndexes[CurMuzzleIndex].MuzzlePosition;
            // One MuzzleDamping value sets both AccuracyClass and DefaultMuzzleDamping.
            Weapon.AccuracyClass = MuzzlesIndexes[CurMuzzleIndex].MuzzleDamping;
            Weapon.DefaultMuzzleDamping = MuzzlesIndexes[CurMuzzleIndex].MuzzleDamping;
            Weapon.DefaultMuzzleEffectSize = MuzzlesIndexes[CurMuzzleIndex].CustomMuzzleEffectSize;
            Weapon.MuzzleEffects = MuzzlesIndexes[CurMuzzleIndex].CustomMuzzleEffects;
            MuzzlesIndexes[CurMuzzleIndex].MuzzleObject.SetActive(true);
        }

        [Serializable]
        public class Muzzles
        {
            public Transform MuzzlePosition;
            public GameObject MuzzleObject;
            public FVRFireArm.MuzzleState MuzzleState;
            public FVRFireArmMechanicalAccuracyClass MuzzleDamping;
            public MuzzleEffectSize CustomMuzzleEffectSize;
            public MuzzleEffect[] CustomMuzzleEffects;
        }
    }
}
