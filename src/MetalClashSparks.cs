/*
 * Turns blade-on-metal collisions into sparks, sound and an optional haptic buzz. Awake resolves
 * the weapon, rigidbody and audio source, and builds m_bladeColliderSet from BladeColliders or
 * from every non-trigger child collider. OnCollisionEnter passes a hit through a chain of filters:
 * cooldown, first contact, blade membership, minimum speed, then the metal test in IsValidTarget.
 * Only a hit that passes all of them starts the cooldown and calls PlaySparks, PlayClashAudio and,
 * on hard hits, PlayHaptic. Update counts m_cooldownTimer down, so clashes resume once it reaches
 * zero or below.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Dravirix
{
    /// <summary>
    /// Spawns spark + audio feedback when a weapon blade collider slaps a metal surface.
    /// Works on any gun, melee weapon or random physical object regardless of how it is held.
    ///
    /// Requirements on the weapon prefab:
    ///   - FVRPhysicalObject + Rigidbody (required for grabbing and physics)
    ///   - at least one non-trigger Collider acting as the blade
    /// For proper metal detection the surfaces hit must carry a PMat component
    /// (with a MatDef), which is what the game's own impact system uses.
    /// </summary>
    [DisallowMultipleComponent]
    public class MetalClashSparks : MonoBehaviour
    {
        #region References

        /// <summary>
        /// Only PlayHaptic reads this, for its m_hand, and Awake reads it as a rigidbody fallback
        /// through RootRigidbody.
        /// </summary>
        [Header("References")]
        [Tooltip("Weapon object used for haptics. Left empty it is fetched from this GameObject.")]
        public FVRPhysicalObject Weapon;

        /// <summary>
        /// Read once in Awake into m_bladeColliderSet, so edits after Awake change the gizmos but
        /// not detection.
        /// </summary>
        [Tooltip("Only these colliders can trigger a clash. Left empty, every non-trigger collider below this object is used.")]
        public Collider[] BladeColliders;

        #endregion

        #region Filters

        /// <summary>
        /// When non-empty, this list replaces the sound-type and impact-effect checks. Entries
        /// match the surface's MatDef by reference. It does not apply to the name fallback.
        /// </summary>
        [Header("Target Metal Filtering")]
        [Tooltip("Only these MatDefs may trigger a clash. Left empty, any metal-looking MatDef is accepted.")]
        public MatDef[] AllowedTargetMatDefs;

        [Tooltip("Custom particle prefab spawned at the contact point. Only used when UseVanillaSparks is off.")]
        public GameObject CustomSparkPrefab;

        [Tooltip("Custom clash clips, used when UseNativeImpactSound is off. One is picked at random.")]
        public AudioClip[] CustomClashClips;

        #endregion

        #region Optional Extras

        [Header("Haptics")]
        [Tooltip("Optional buzz profile fired on hard clashes while the weapon is held from a hand. Null = off.")]
        public FVRHapticBuzzProfile HardClashBuzz;

        [Header("Debug")]
        [Tooltip("Log every accepted clash to the console.")]
        public bool LogClashes;

        #endregion

        #region Internal State

        /// <summary>
        /// Used only by the custom-clip path.
        /// </summary>
        private AudioSource m_audioSource;
        /// <summary>
        /// Seconds left before another clash may fire. Any value above zero blocks
        /// OnCollisionEnter.
        /// </summary>
        private float m_cooldownTimer;
        /// <summary>
        /// Read only by GetImpactSpeed.
        /// </summary>
        private Rigidbody m_rigidbody;

        #endregion

        #region Velocity

        /// <summary>
        /// The check uses "less than", so a speed exactly equal to this value still clashes.
        /// </summary>
        [Header("Velocity Thresholds")]
        [Tooltip("Minimum blade speed (m/s) for a clash. Below this the hit is silent and spark-less.")]
        public float MinClashVelocity = 1.5f;

        /// <summary>
        /// Compared with "greater or equal" for sparks, audio intensity and haptics. It is also the
        /// top of the volume ramp for custom clips.
        /// </summary>
        [Tooltip("Blade speed (m/s) that counts as a hard clash: bigger sparks, harder sound, optional haptic.")]
        public float HighClashVelocity = 4.5f;

        /// <summary>
        /// Update decrements this per frame, so the real gap rounds up to whole frames. At 60 fps,
        /// 0.1 s is about six frames.
        /// </summary>
        [Tooltip("Minimum seconds between two clash events, so one swing cannot fire repeatedly.")]
        public float CooldownTime = 0.1f;

        [Tooltip("Treat MatSoundType.HardSurface (bare steel sheets, safes, gun frames) as metal.")]
        public bool AcceptHardSurface = true;

        [Tooltip("Treat MatDefs whose bullet impact effect is Sparks as metal.")]
        public bool AcceptSparksImpactEffect = true;

        /// <summary>
        /// Each entry is a substring test. For example, a physics material named "SteelPlate"
        /// matches "Steel". Null or empty entries are skipped.
        /// </summary>
        [Tooltip("Fallback when the hit collider has no PMat/MatDef: shared material name must contain one of these (case-insensitive).")]
        public string[] MetalMaterialNameFilters = { "Metal", "Steel", "Chrome", "Iron" };

        #endregion

        #region Sparks

        /// <summary>
        /// Vanilla sparks still play when this is off but no CustomSparkPrefab is set.
        /// </summary>
        [Header("Sparks")]
        [Tooltip("Use Anton's vanilla spark impact effects. Unchecked + a custom prefab assigned = spawn your own.")]
        public bool UseVanillaSparks = true;

        [Tooltip("Vanilla spark size below HighClashVelocity.")]
        public ImpactEffectMagnitude LowSparkMagnitude = ImpactEffectMagnitude.Small;

        [Tooltip("Vanilla spark size at or above HighClashVelocity.")]
        public ImpactEffectMagnitude HighSparkMagnitude = ImpactEffectMagnitude.Medium;

        /// <summary>
        /// Only an exact white counts as untinted. Any other value sets the tint flag in
        /// PlaySparks.
        /// </summary>
        [Tooltip("Tint for vanilla sparks. White = untinted.")]
        public Color VanillaSparkColor = Color.white;

        [Tooltip("Seconds before the spawned custom prefab is destroyed.")]
        public float CustomSparkLifetime = 1f;

        #endregion

        #region Audio

        /// <summary>
        /// When off, audio comes only from CustomClashClips, and an empty list means silence.
        /// </summary>
        [Header("Audio")]
        [Tooltip("Play Anton's native impact sound for this weapon type on metal.")]
        public bool UseNativeImpactSound = true;

        [Tooltip("ImpactType used for the native sound. Use Knife/Sword/Axe to match the weapon.")]
        public ImpactType WeaponImpactType = ImpactType.Knife;

        [Tooltip("Audio pool for the native impact sound.")]
        public FVRPooledAudioType AudioPool = FVRPooledAudioType.Impact;

        /// <summary>
        /// Also becomes maxDistance on the AudioSource, but only when Awake creates that source.
        /// </summary>
        [Tooltip("Clash audio is skipped further away than this from the player head (metres).")]
        public float MaxAudioDistance = 25f;

        [Range(0f, 1f)]
        [Tooltip("Volume multiplier for custom clips (scaled down further on soft clashes).")]
        public float CustomAudioVolume = 0.9f;

        /// <summary>
        /// Random.Range with floats can return either end, so both x and y are possible pitches.
        /// </summary>
        [Tooltip("Random pitch range for custom clips (x, y).")]
        public Vector2 CustomAudioPitchRange = new Vector2(0.95f, 1.05f);

        #endregion

        #region Debug

        [Tooltip("Draw the colliders that may trigger clashes when the object is selected.")]
        public bool DrawColliderGizmos = true;

        /// <summary>
        /// A set gives fast lookups per collision and drops duplicate colliders.
        /// </summary>
        private readonly HashSet<Collider> m_bladeColliderSet = new HashSet<Collider>();

        #endregion

        #region Lifecycle

        private void Awake()
        {
            if (Weapon == null)
            {
                // Looks only on this GameObject, not on its parents.
                Weapon = GetComponent<FVRPhysicalObject>();
            }

            m_rigidbody = GetComponent<Rigidbody>();
            if (m_rigidbody == null && Weapon != null)
            {
                // A rigidbody found on this object takes precedence over the weapon's
                // RootRigidbody.
                m_rigidbody = Weapon.RootRigidbody;
            }

            // This only warns and leaves the component running.
            if (m_rigidbody != null && m_rigidbody.gameObject != gameObject)
            {
                Debug.LogWarning("[MetalClashSparks] " + name + ": the Rigidbody lives on '" + m_rigidbody.gameObject.name +
                                 "'. Unity only sends OnCollisionEnter to the Rigidbody's GameObject, so move this " +
                                 "component there or no clash will ever fire.");
            }

            if (BladeColliders != null && BladeColliders.Length > 0)
            {
                for (int i = 0; i < BladeColliders.Length; i++)
                {
                    // Null slots are skipped, so a partly filled array still works.
                    if (BladeColliders[i] != null)
                    {
                        m_bladeColliderSet.Add(BladeColliders[i]);
                    }
                }
            }
            else
            {
                // The true argument includes inactive children, plus colliders on this object
                // itself. Trigger colliders never count as blades.
                Collider[] allColliders = GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < allColliders.Length; i++)
                {
                    if (!allColliders[i].isTrigger)
                    {
                        m_bladeColliderSet.Add(allColliders[i]);
                    }
                }
            }

            m_audioSource = GetComponent<AudioSource>();
            // An existing AudioSource keeps its own settings. The 3D setup below applies only to a
            // source added here.
            if (m_audioSource == null)
            {
                m_audioSource = gameObject.AddComponent<AudioSource>();
                // spatialBlend 1 makes the source fully 3D, so volume falls off between
                // minDistance and maxDistance.
                m_audioSource.spatialBlend = 1f;
                m_audioSource.minDistance = 0.5f;
                m_audioSource.maxDistance = MaxAudioDistance;
                m_audioSource.playOnAwake = false;
            }
        }

        private void Update()
        {
            if (m_cooldownTimer > 0f)
            {
                // The timer may dip slightly below zero, which the "greater than zero" checks
                // treat as expired.
                m_cooldownTimer -= Time.deltaTime;
            }
        }

        private void OnCollisionEnter(Collision col)
        {
            if (m_cooldownTimer > 0f)
            {
                return;
            }

            if (col.contacts == null || col.contacts.Length == 0)
            {
                return;
            }

            // Only the first contact is judged, even when the collision reports several.
            ContactPoint contact = col.contacts[0];

            // thisCollider is the collider on this body, so hits on non-blade parts such as a grip
            // are ignored.
            if (!m_bladeColliderSet.Contains(contact.thisCollider))
            {
                return;
            }

            float impactSpeed = GetImpactSpeed(col, contact.point);
            if (impactSpeed < MinClashVelocity)
            {
                return;
            }

            // This runs after the speed check, so slow touches skip the component searches inside
            // IsValidTarget.
            if (!IsValidTarget(contact.otherCollider))
            {
                return;
            }

            // Rejected hits leave the timer alone, so only an accepted clash blocks the next one.
            m_cooldownTimer = CooldownTime;

            PlaySparks(contact.point, contact.normal, impactSpeed);
            PlayClashAudio(contact.point, impactSpeed);

            if (impactSpeed >= HighClashVelocity)
            {
                PlayHaptic();
            }

            if (LogClashes)
            {
                Debug.Log("[MetalClashSparks] clash on " + contact.otherCollider.name + " at " + impactSpeed.ToString("0.00") + " m/s");
            }
        }

        #endregion

        #region Helpers

        /// <summary>Blade speed at the contact point: the larger of the collision's relative velocity and the rigidbody point velocity.</summary>
        private float GetImpactSpeed(Collision col, Vector3 point)
        {
            // relativeVelocity covers hits where the other body is the one moving.
            float speed = col.relativeVelocity.magnitude;
            // A kinematic body's point velocity is not consulted. Its speed then comes only from
            // relativeVelocity.
            if (m_rigidbody != null && !m_rigidbody.isKinematic)
            {
                // This measures the velocity at the contact point itself, so spin counts. A blade
                // tip swung at 5 m/s against a 3 m/s relative velocity yields 5.
                float pointSpeed = m_rigidbody.GetPointVelocity(point).magnitude;
                if (pointSpeed > speed)
                {
                    speed = pointSpeed;
                }
            }
            return speed;
        }

        private bool IsValidTarget(Collider other)
        {
            if (other == null)
            {
                return false;
            }

            // Search order: the collider itself, then its parents, then the parents of its
            // attached rigidbody. The first PMat found wins.
            PMat mat = other.GetComponent<PMat>();
            if (mat == null)
            {
                mat = other.GetComponentInParent<PMat>();
            }
            if (mat == null && other.attachedRigidbody != null)
            {
                mat = other.attachedRigidbody.GetComponentInParent<PMat>();
            }

            // A PMat without a MatDef drops through to the name check below.
            if (mat != null && mat.MatDef != null)
            {
                MatDef def = mat.MatDef;

                if (AllowedTargetMatDefs != null && AllowedTargetMatDefs.Length > 0)
                {
                    for (int i = 0; i < AllowedTargetMatDefs.Length; i++)
                    {
                        if (AllowedTargetMatDefs[i] == def)
                        {
                            return true;
                        }
                    }
                    // A non-empty whitelist with no match rejects the hit, even for a Metal sound
                    // type.
                    return false;
                }

                // Without a whitelist, a Metal sound type is accepted no matter how the two
                // toggles are set.
                if (def.SoundType == MatSoundType.Metal)
                {
                    return true;
                }
                if (AcceptHardSurface && def.SoundType == MatSoundType.HardSurface)
                {
                    return true;
                }
                if (AcceptSparksImpactEffect && def.ImpactEffectType == BallisticImpactEffectType.Sparks)
                {
                    return true;
                }
                return false;
            }

            // No PMat on the surface: fall back to a name based check on the physics material.
            if (other.sharedMaterial != null && MetalMaterialNameFilters != null)
            {
                string materialName = other.sharedMaterial.name;
                for (int i = 0; i < MetalMaterialNameFilters.Length; i++)
                {
                    // The comparison is OrdinalIgnoreCase, so "metal" in a material name matches
                    // the "Metal" filter.
                    if (!string.IsNullOrEmpty(MetalMaterialNameFilters[i]) &&
                        materialName.IndexOf(MetalMaterialNameFilters[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void PlaySparks(Vector3 point, Vector3 normal, float speed)
        {
            // The custom path needs both the toggle off and a prefab set. It ignores speed and
            // colour.
            if (!UseVanillaSparks && CustomSparkPrefab != null)
            {
                // LookRotation points the prefab's forward axis along the surface normal, away
                // from the hit surface.
                GameObject sparks = Instantiate(CustomSparkPrefab, point, Quaternion.LookRotation(normal));
                Destroy(sparks, CustomSparkLifetime);
                return;
            }

            ImpactEffectMagnitude magnitude = LowSparkMagnitude;
            if (speed >= HighClashVelocity)
            {
                magnitude = HighSparkMagnitude;
            }

            bool tinted = VanillaSparkColor != Color.white;
            // The Sparks enum is passed as an int index into the game's impact effect table.
            FXM.SpawnImpactEffect(point, normal, (int)BallisticImpactEffectType.Sparks, magnitude, false, tinted, VanillaSparkColor, null);
        }

        private void PlayClashAudio(Vector3 point, float speed)
        {
            // Only the native path below uses this intensity. The custom path scales volume by
            // speed instead.
            AudioImpactIntensity intensity = AudioImpactIntensity.Medium;
            if (speed >= HighClashVelocity)
            {
                intensity = AudioImpactIntensity.Hard;
            }

            if (!UseNativeImpactSound)
            {
                if (CustomClashClips == null || CustomClashClips.Length == 0)
                {
                    return;
                }

                // The integer overload of Random.Range excludes its upper bound, so every index
                // from 0 to Length-1 can be picked.
                AudioClip clip = CustomClashClips[UnityEngine.Random.Range(0, CustomClashClips.Length)];
                if (clip == null || m_audioSource == null)
                {
                    return;
                }

                // Soft clashes get quieter and duller so they read as a tap rather than a hit.
                float intensityT = Mathf.InverseLerp(MinClashVelocity, HighClashVelocity, speed);

                // The pitch stays on the shared source until the next custom clash sets it again.
                m_audioSource.pitch = UnityEngine.Random.Range(CustomAudioPitchRange.x, CustomAudioPitchRange.y);
                m_audioSource.PlayOneShot(clip, Mathf.Lerp(0.45f, 1f, intensityT) * CustomAudioVolume);
                return;
            }

            // The surface is always passed as Metal, whatever the target's own MatDef sound type
            // was.
            SM.PlayImpactSound(WeaponImpactType, MatSoundType.Metal, intensity, point, AudioPool, MaxAudioDistance);
        }

        private void PlayHaptic()
        {
            // m_hand is null when no hand holds the weapon, so a thrown or dropped blade never
            // buzzes.
            if (HardClashBuzz == null || Weapon == null || Weapon.m_hand == null)
            {
                return;
            }

            Weapon.m_hand.Buzz(HardClashBuzz);
        }

        #endregion

        #region Gizmos

        private void OnDrawGizmosSelected()
        {
            if (!DrawColliderGizmos)
            {
                return;
            }

            // Orange at 35% alpha keeps the boxes visible without hiding the mesh.
            Gizmos.color = new Color(1f, 0.6f, 0.1f, 0.35f);

            // This mirrors the blade selection in Awake, but it is evaluated live. The boxes are
            // world-space bounds, not the exact collider shapes.
            if (BladeColliders != null && BladeColliders.Length > 0)
            {
                for (int i = 0; i < BladeColliders.Length; i++)
                {
                    if (BladeColliders[i] != null)
                    {
                        Gizmos.DrawWireCube(BladeColliders[i].bounds.center, BladeColliders[i].bounds.size);
                    }
                }
            }
            else
            {
                Collider[] allColliders = GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < allColliders.Length; i++)
                {
                    if (!allColliders[i].isTrigger)
                    {
                        Gizmos.DrawWireCube(allColliders[i].bounds.center, allColliders[i].bounds.size);
                    }
                }
            }
        }

        #endregion
    }
}
