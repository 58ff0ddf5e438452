/*
 * Cycles a closed-bolt weapon through a list of muzzle setups on each simple interaction. The
 * click plays a toggle sound and hides every muzzle object. It then advances the index, wrapping
 * to zero, and copies that entry's muzzle state, accuracy class, damping and effect settings onto
 * the weapon. It moves MuzzlePozHolder to the entry's position and shows the entry's object.
 */
using System;
using FistVR;
using UnityEngine;

namespace Dravirix
{
    public class M4TZombieDualBarrelSystem : FVRInteractiveObject
    {
        // Single references
        public ClosedBoltWeapon Weapon;
        private int CurMuzzleIndex;
        private int MuzzlePosIndex;
        
        // Public arrays
        public Muzzles[] MuzzlesIndexes;
        public AudioEvent AudEvent_Toggle;
        
        // private vars
        private bool _hasSwitchedMuzzle = true;

        public GameObject MuzzlePozHolder;
        
        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, AudEvent_Toggle, GameObject.transform.position);
            for (int index = 0; index < MuzzlesIndexes.Length; index++)
                MuzzlesIndexes[index].MuzzleObject.SetActive(false);
            // CurMuzzleIndex starts at 0, so the first click selects entry 1. With two entries the
            // clicks alternate 1, 0, 1. The array needs at least one entry.
            ++CurMuzzleIndex;
            if (CurMuzzleIndex >= MuzzlesIndexes.Length)
                CurMuzzleIndex = 0;
            Weapon.DefaultMuzzleState = MuzzlesIndexes[CurMuzzleIndex].MuzzleState;
            // The same MuzzleDamping value feeds both AccuracyClass and DefaultMuzzleDamping.
            Weapon.AccuracyClass = MuzzlesIndexes[CurMuzzleIndex].MuzzleDamping;
            Weapon.DefaultMuzzleDamping = MuzzlesIndexes[CurMuzzleIndex].MuzzleDamping;
            Weapon.DefaultMuzzleEffectSize = MuzzlesIndexes[CurMuzzleIndex].CustomMuzzleEffectSize;
            Weapon.MuzzleEffects = MuzzlesIndexes[CurMuzzleIndex].CustomMuzzleEffects;
            
            // This repositions the shared holder object rather than assigning a new transform to
            // the weapon.
            MuzzlePozHolder.transform.position = MuzzlesIndexes[CurMuzzleIndex].MuzzlePosition.position;
            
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
