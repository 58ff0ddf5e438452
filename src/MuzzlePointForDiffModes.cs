/*
 * While the weapon is held, points its muzzle at Muzzle1 or Muzzle2, depending on which configured
 * fire selector position is active.
 */
using System;
using FistVR;
using UnityEngine;

namespace Dravirix
{
    public class MuzzlePointForDiffModes : MonoBehaviour
    {
        // Single references
        public ClosedBoltWeapon Weapon;

        public int FireSelectorPosition1;
        public int FireSelectorPosition2;
        
        public Transform Muzzle1;
        public Transform Muzzle2;

        public void Update()
        {
            // Nothing changes while the weapon is unheld.
            if (Weapon.m_hand != null)
            {
                // A selector mode matching neither position leaves the muzzle as it is. If both
                // positions are equal, Muzzle2 wins, since it is checked second.
                if (Weapon.m_fireSelectorMode == FireSelectorPosition1)
                {
                    Weapon.MuzzlePos = Muzzle1;
                    Weapon.CurrentMuzzle = Muzzle1;
                }
                if (Weapon.m_fireSelectorMode == FireSelectorPosition2)
                {
                    Weapon.MuzzlePos = Muzzle2;
                    Weapon.CurrentMuzzle = Muzzle2;
                }
            }
        }
    }
}
