/*
 * Adds extra projectiles from several muzzle points whenever a given firearm fires. Awake
 * subscribes OnShotFired to the scene's ShotFiredEvent, and OnDestroy removes it. Each time the
 * bound firearm fires, the chambered round's projectiles are spawned at every MuzzlePoint. Each
 * one takes the weapon's drop, drift and spread, then launches with the round's scaled muzzle
 * velocity.
 */
using System;
using FistVR;
using UnityEngine;

namespace Dravirix
{
    public class MultipleMuzzle : MonoBehaviour
    {
        public FVRFireArm FireArm;
        public Transform[] MuzzlePoints;
        

        public void Hook()
        {
            // Subscribes on every call; a second call doubles the extra shots. OnDestroy
            // unsubscribes.
            GM.CurrentSceneSettings.ShotFiredEvent += this.OnShotFired;
        }

        public void Awake() => this.Hook();

        public void OnDestroy() => GM.CurrentSceneSettings.ShotFiredEvent -= this.OnShotFired;

        public void OnShotFired(FVRFireArm firearm)
        {
            // The event fires for every firearm in the scene, so shots from other guns are ignored
            // here.
            if (firearm != this.FireArm || firearm.FChambers == null || firearm.FChambers.Count <= 0)
                return;
            // The velocity multiplier comes from the round type and the chamber-to-CurrentMuzzle
            // distance. It is computed once per shot.
            float chamberVelMult = AM.GetChamberVelMult(firearm.FChambers[0].RoundType, Vector3.Distance(firearm.FChambers[0].transform.position, firearm.CurrentMuzzle.position));
            // Drop and drift are scaled by roughly 1/60 before they are added as rotation angles.
            float pitchAdd = firearm.GetCombinedFixedDrop(firearm.AccuracyClass) * 0.0166667f;
            Vector2 drift = firearm.GetCombinedFixedDrift(firearm.AccuracyClass) * 0.0166667f;
            // Every projectile of the round spawns once per muzzle point. An 8-pellet round with 2
            // points gives 16 extra projectiles.
            for (int i = 0; i < firearm.FChambers[0].GetRound().NumProjectiles; ++i)
            {
                float deviation = firearm.FChambers[0].GetRound().ProjectileSpread + firearm.m_internalMechanicalMOA + firearm.GetCombinedMuzzleDeviceAccuracy();
                if (firearm.FChambers[0].GetRound().BallisticProjectilePrefab != null)
                {
                    for (int j = 0; j < MuzzlePoints.Length; j++)
                    {
                        Transform muzzle = MuzzlePoints[j];
                        Vector3 offset = muzzle.forward * 0.005f;
                        // The spawn point sits 0.005 units behind each muzzle along its forward
                        // axis.
                        GameObject projectileObject = UnityEngine.Object.Instantiate(firearm.FChambers[0].GetRound().BallisticProjectilePrefab, muzzle.position - offset, muzzle.rotation);
                        // Averaging three unit-circle samples clusters the offsets toward the
                        // centre before scaling by deviation.
                        Vector2 spread = ((UnityEngine.Random.insideUnitCircle + UnityEngine.Random.insideUnitCircle + UnityEngine.Random.insideUnitCircle) * 0.333333343f) * deviation;
                        // Rotate works in local degrees. x is pitch (spread plus vertical drift
                        // plus drop) and y is yaw (spread plus horizontal drift).
                        projectileObject.transform.Rotate(new Vector3(spread.x + drift.y + pitchAdd, spread.y + drift.x, 0.0f));
                        BallisticProjectile projectile = projectileObject.GetComponent<BallisticProjectile>();
                        projectile.Fire(projectile.MuzzleVelocityBase * firearm.FChambers[0].ChamberVelocityMultiplier * chamberVelMult, projectileObject.transform.forward, firearm, true);
                    }
                }
            }
        }
    }
}
