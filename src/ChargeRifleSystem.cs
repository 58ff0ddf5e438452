/*
 * Drives a hold-to-charge beam weapon from a per-frame Update that reads the holding hand's
 * trigger, the battery lid and the magazine, then raises or drains one charge value between 0 and
 * 1. When the charge reaches 1, FireBurst raycasts from the muzzle, damages the nearest valid hit,
 * consumes rounds and starts the burst fade and spin coast, and the charge drops back to 0. The
 * same charge value then feeds, in order, the tier clips, the thin beam and its timed damage
 * ticks, the barrel tilt and spin, the heat glow, three looping audio sources and the display.
 * Awake must run first, because it records the barrel parts' home angles and creates the line
 * renderers and loop sources that the later steps use.
 */
using FistVR;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Dravirix
{
    /// <summary>
    /// Hold-trigger charge weapon.
    ///
    ///   * While the held gun's trigger is past <see cref="TriggerThreshold"/>, the gun charges for
    ///     <see cref="ChargeTime"/> seconds. It plays up to <see cref="ChargeLevels"/> tier sounds
    ///     and a hum whose pitch rises with the charge.
    ///   * While charging, a thin beam from the muzzle does small damage every
    ///     <see cref="ThinBeamTickInterval"/> seconds (<see cref="ThinBeamDamageKinetic"/>).
    ///   * A full charge fires a burst beam that does kinetic and thermal damage. It plays burst and
    ///     sizzle audio, applies recoil and hand buzz, and takes <see cref="RoundsPerBurst"/> rounds
    ///     from the magazine.
    ///   * The tilt part turns with the charge. The spin part spins up, keeps spinning for
    ///     <see cref="SpinContinueAfterShot"/> seconds after a burst, then winds down and settles
    ///     at its home angle.
    ///   * Releasing the trigger early drains the charge and plays the charge-down clip.
    ///   * An open <see cref="ChargeRifleBatteryLid"/> or an empty magazine blocks charging.
    /// </summary>
    public class ChargeRifleSystem : MonoBehaviour
    {
        #region Inspector

        /// <summary>
        /// Filled from this GameObject in Awake when left empty; Update does nothing while it stays
        /// null.
        /// </summary>
        [Header("References")]
        public FVRFireArm Weapon;

        /// <summary>
        /// If both this and the weapon's muzzle are missing, MuzzlePos and MuzzleDir fall back to
        /// half a metre ahead of this transform, along its forward axis.
        /// </summary>
        [Tooltip("Where the beams start. Defaults to the weapon's MuzzlePos.")]
        public Transform Muzzle;

        /// <summary>
        /// Its local Z at Awake is the home angle; UpdateBarrelMotion sets Z to home plus TiltAngle
        /// times the eased tilt and leaves X and Y as they are.
        /// </summary>
        [Tooltip("Barrel part that turns 90 degrees while the rifle charges (BarrelRotate).")]
        public Transform TiltPart;

        /// <summary>
        /// Only local Z is rewritten each frame, as the home angle plus the accumulated spin angle.
        /// </summary>
        [Tooltip("Barrel part that spins fast while the rifle charges (Barrel).")]
        public Transform SpinPart;

        /// <summary>
        /// Each non-null entry receives the same property block from UpdateGlow every frame; null
        /// entries are skipped.
        /// </summary>
        [Tooltip("Glow shells driven by the charge level (BarrelHeat / BatteryLeftHeat / BatteryRightHeat).")]
        public Renderer[] HeatRenderers;

        public ChargeRifleDisplay Display;

        /// <summary>
        /// Optional; when present and open it blocks charging, and a trigger press then clicks at
        /// full volume instead of 0.85.
        /// </summary>
        public ChargeRifleBatteryLid BatteryLid;

        [Header("Audio")]
        public AudioClip ChargeClickClip;
        public AudioClip ChargeLoopClip;
        /// <summary>
        /// Indexed by the tier reached before the step, clamped to the last element, so a short
        /// array repeats its final clip.
        /// </summary>
        public AudioClip[] ChargeLevelClips;
        /// <summary>
        /// Played by EndCharge only when charging stops with rounds loaded, the lid shut and more
        /// than 0.08 charge left.
        /// </summary>
        public AudioClip ChargeDownClip;
        public AudioClip SpinLoopClip;
        public AudioClip SpinDownClip;
        public AudioClip BeamIgniteClip;
        public AudioClip BeamBuzzLoopClip;
        /// <summary>
        /// One random clip plays on about half of the thin-beam ticks, at 0.55 volume, hit or miss.
        /// </summary>
        public AudioClip[] ThinBeamFireClips;
        public AudioClip[] BurstClips;
        public AudioClip BurstBodyClip;
        /// <summary>
        /// Played at the hit point at 0.8 volume, only when the burst hits something.
        /// </summary>
        public AudioClip FireSizzleClip;
        /// <summary>
        /// A random one plays on each trigger press edge, even when charging is blocked.
        /// </summary>
        public AudioClip[] TriggerClips;
        public AudioClip DrawClip;

        [Header("Visuals")]
        public Material BeamMaterial;

        [Header("State (read-only)")]
        [Range(0f, 1f)] public float Charge;
        /// <summary>
        /// Rises by dt/ChargeTime while charging, drains by dt/ChargeDecayTime otherwise, and is
        /// set to 0 right after a burst.
        /// </summary>
        private float _charge;
        /// <summary>
        /// Eased follower of the charge, moving at most dt/TiltTime per frame, so the tilt lags
        /// fast changes such as the reset after a burst.
        /// </summary>
        private float _tiltLerp;
        private float _spinSpeed;
        /// <summary>
        /// Offset in degrees added to _spinHomeZ; it decreases while spinning and is pulled back to
        /// 0 once the spin has stopped.
        /// </summary>
        private float _spinAngle;
        private float _spinHomeZ;
        private float _tiltHomeZ;
        /// <summary>
        /// Time.time at which the next thin-beam tick may run; it is not reset when the beam goes
        /// off, so a new beam can tick on its first frame.
        /// </summary>
        private float _nextThinTick;
        private float _nextLevelIndex;
        /// <summary>
        /// Highest tier whose clip has played in the current charge; reset to 0 by BeginCharge, by
        /// a burst and when the charge fully drains.
        /// </summary>
        private int _lastLevelIndex;
        /// <summary>
        /// While true, charging is blocked until the trigger falls under TriggerReleaseThreshold;
        /// it is set after a burst when AutoRepeatWhileHeld is off, and it is cleared on that
        /// release or when the gun is not held.
        /// </summary>
        private bool _waitRelease;
        /// <summary>
        /// Previous frame's triggerDown, used to find the press edge for the trigger click.
        /// </summary>
        private bool _wasTriggerDown;
        /// <summary>
        /// Previous frame's held state, used to play the draw sound once per grab.
        /// </summary>
        private bool _wasHeldGun;
        /// <summary>
        /// Set to 1 by FireBurst and drained to 0 over BurstBeamDuration; it scales the burst beam
        /// and drives the glow while not charging.
        /// </summary>
        private float _burstFade;

        private float _glow;
        private LineRenderer _thinBeam;
        private LineRenderer _burstBeam;
        private AudioSource _chargeLoop;
        private AudioSource _spinLoop;
        private AudioSource _buzzLoop;
        /// <summary>
        /// One property block reused for every heat renderer.
        /// </summary>
        private MaterialPropertyBlock _pb;
        private AudioEvent _ev;

        [Header("Charge")]
        [Tooltip("Seconds of holding the trigger until the burst is ready.")]
        public float ChargeTime = 0.85f;

        [Tooltip("Seconds for a full charge to drain back to zero after the trigger is released.")]
        public float ChargeDecayTime = 0.5f;

        [Tooltip("Trigger value (0..1) at which the charge starts.")]
        [Range(0f, 1f)]
        public float TriggerThreshold = 0.55f;

        [Tooltip("Trigger value the player has to fall back under before a burst can start a new charge.")]
        [Range(0f, 1f)]
        public float TriggerReleaseThreshold = 0.25f;

        [Tooltip("Fire the next burst automatically while the trigger stays held (Apex behaviour).")]
        public bool AutoRepeatWhileHeld = true;

        [Tooltip("How many tier sounds are played during a charge (ChargeLevel1..N).")]
        public int ChargeLevels = 3;

        [Header("Barrel motion")]
        [Tooltip("Rotation applied to the tilt part at full charge, degrees around its local Z.")]
        public float TiltAngle = 90f;

        [Tooltip("Seconds the tilt part needs to reach TiltAngle.")]
        public float TiltTime = 0.22f;

        [Tooltip("Spin speed of the spinning barrel part at full charge, degrees per second.")]
        public float SpinMaxDps = 1250f;
        /// <summary>
        /// Degrees per second squared that the spin speed moves toward its target; from standstill,
        /// the default 2600 reaches 1250 in about 0.48 s.
        /// </summary>
        public float SpinAccelDps2 = 2600f;

        [Tooltip("Seconds the barrel keeps spinning after the burst before it winds down.")]
        public float SpinContinueAfterShot = 1f;

        [Tooltip("Seconds the spinning part takes to settle back to its home angle.")]
        public float SpinReturnTime = 0.35f;

        [Header("Beam - thin (charging)")]
        public float ThinBeamRange = 150f;
        /// <summary>
        /// The width is lerped from this value to ThinBeamWidthMax by the charge, so it is 0.01 at
        /// a charge of 0.5.
        /// </summary>
        public float ThinBeamWidthMin = 0.004f;
        public float ThinBeamWidthMax = 0.016f;

        [Tooltip("Seconds between thin beam damage applications.")]
        public float ThinBeamTickInterval = 0.1f;

        [Tooltip("Kinetic damage per thin beam tick. Grows a little as the charge builds.")]
        public float ThinBeamDamageKinetic = 22f;

        [Header("Beam - burst")]
        public float BurstBeamRange = 300f;
        /// <summary>
        /// Start width of the burst line; the end width is 35 percent of it.
        /// </summary>
        public float BurstBeamWidth = 0.055f;

        [Tooltip("Seconds the burst beam stays visible while it fades.")]
        public float BurstBeamDuration = 0.15f;
        /// <summary>
        /// ApplyDamage splits this into 10 percent blunt and 90 percent piercing, so 900 gives 90
        /// blunt and 810 piercing.
        /// </summary>
        public float BurstDamageKinetic = 900f;
        public float BurstDamageThermal = 220f;

        [Header("Ammo")]
        [Tooltip("Rounds taken out of the battery cell per burst.")]
        public int RoundsPerBurst = 1;

        [Range(0f, 1f)]
        public float ChargeLoopMaxVolume = 0.7f;
        [Range(0f, 1f)]
        public float SpinLoopVolume = 0.45f;
        [Range(0f, 1f)]
        public float BeamBuzzVolume = 0.5f;
        [Range(0f, 1f)]
        public float OneShotVolume = 1f;

        [Tooltip("Pitch of the charge hum at zero charge and at full charge.")]
        public float ChargeLoopPitchMin = 0.9f;
        public float ChargeLoopPitchMax = 1.18f;

        /// <summary>
        /// Its alpha is multiplied by 0.35 to 1 with the charge, so at zero charge the default 0.85
        /// becomes about 0.30.
        /// </summary>
        public Color ThinBeamColor = new Color(0.45f, 0.95f, 1f, 0.85f);
        /// <summary>
        /// Its alpha and the burst beam's widths are scaled by _burstFade as the burst fades out.
        /// </summary>
        public Color BurstBeamColor = new Color(1f, 0.95f, 0.8f, 1f);

        [Tooltip("Layer mask for the hitscans. Trigger colliders are ignored.")]
        public LayerMask RayMask = ~0;

        [Tooltip("Spawn bullet hole decals where the beams land.")]
        public bool SpawnDecals = true;

        #endregion

        /// <summary>
        /// Time.time until which the barrel keeps spinning after a burst; -1 means no coast is
        /// pending.
        /// </summary>
        private float _spinCoastUntil = -1f;

        /// <summary>
        /// Reused buffer that holds at most 32 hits per trace; TraceBeam picks the nearest valid
        /// entry among those returned.
        /// </summary>
        private RaycastHit[] _hits = new RaycastHit[32];

        /// <summary>
        /// Time the thin beam turned on, or -1 while it is off; the sign decides whether the ignite
        /// clip plays.
        /// </summary>
        float _beamOnTime = -1f;

        /// <summary>
        /// True from BeginCharge to EndCharge and left true across a burst, so an auto-repeat
        /// charge plays no new click and the hum carries on.
        /// </summary>
        public bool IsCharging { get; private set; }

        private void Awake()
        {
            if (Weapon == null) Weapon = GetComponent<FVRFireArm>();
            if (Muzzle == null && Weapon != null) Muzzle = Weapon.MuzzlePos;

            // The motion is applied later as offsets from these captured angles.
            if (TiltPart != null) _tiltHomeZ = TiltPart.localEulerAngles.z;
            if (SpinPart != null) _spinHomeZ = SpinPart.localEulerAngles.z;

            _pb = new MaterialPropertyBlock();
            _ev = new AudioEvent();
            _ev.VolumeRange = new Vector2(OneShotVolume, OneShotVolume);

            // Beams and loop sources are created as children of this object before any Update
            // reads them.
            BuildBeams();
            BuildLoops();
        }

        #region Beams und Audio

        /// <summary>
        /// The null checks keep repeat calls from making duplicate children; both lines start
        /// hidden and are shown only by UpdateThinBeam and FireBurstVisual.
        /// </summary>
        private void BuildBeams()
        {
            if (_thinBeam == null)
            {
                var go = new GameObject("ChargeRifleThinBeam");
                go.transform.SetParent(transform, false);
                _thinBeam = go.AddComponent<LineRenderer>();
                SetupLine(_thinBeam, ThinBeamWidthMax, ThinBeamColor);
                _thinBeam.enabled = false;
            }

            if (_burstBeam == null)
            {
                var go = new GameObject("ChargeRifleBurstBeam");
                go.transform.SetParent(transform, false);
                _burstBeam = go.AddComponent<LineRenderer>();
                SetupLine(_burstBeam, BurstBeamWidth, BurstBeamColor);
                _burstBeam.enabled = false;
            }
        }

        /// <summary>
        /// Each line is a two-point world-space line, so the positions set later are absolute
        /// muzzle and end points and do not move with the gun between updates.
        /// </summary>
        private void SetupLine(LineRenderer lr, float width, Color color)
        {
            Material mat = BeamMaterial;
            if (mat == null)
            {
                Shader s = Shader.Find("Sprites/Default");
                if (s != null) mat = new Material(s);
            }

            lr.material = mat;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.startColor = color;
            lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
        }
        private void BuildLoops()
        {
            _chargeLoop = MakeLoopSource("ChargeHum", ChargeLoopClip);
            _spinLoop = MakeLoopSource("BarrelSpin", SpinLoopClip);
            _buzzLoop = MakeLoopSource("BeamBuzz", BeamBuzzLoopClip);
        }

        /// <summary>
        /// Each source starts silent and stopped; UpdateAudio fades its volume and starts or stops
        /// it. The sound is fully 3D, with linear rolloff from 1.5 to 35 metres and no doppler.
        /// </summary>
        private AudioSource MakeLoopSource(string name, AudioClip clip)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            src.volume = 0f;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = 35f;
            return src;
        }
        #endregion

        #region Logik

        private void Update()
        {
            if (Weapon == null) return;

            float dt = Time.deltaTime;
            // Held requires both the flag and a hand reference, so hand is non-null whenever held
            // is true; the trigger reads below depend on that.
            bool held = Weapon.IsHeld && Weapon.m_hand != null;
            FVRViveHand hand = held ? Weapon.m_hand : null;
            bool triggerDown = held && hand.Input.TriggerFloat >= TriggerThreshold;

            // Letting go ends a charge silently and clears the release wait, so the next grab can
            // charge at once.
            if (!held)
            {
                CancelCharge(false);
                _waitRelease = false;
            }
            else if (!_wasHeldGun)
            {
                PlayDrawSound();
            }
 
            _wasHeldGun = held;

            // An open battery lid blocks charging and firing.
            bool lidOpen = BatteryLid != null && BatteryLid.IsOpen;

            bool hasRounds = HasAmmo();

            // The click plays only on the press edge and not while waiting for a release: at 0.85
            // volume when the gun can charge, at full volume when it is blocked.
            if (triggerDown && !_wasTriggerDown && !_waitRelease)
            {
                if (hasRounds && !lidOpen)
                {
                    PlayOneShot(TriggerClips, MuzzlePos(), 0.85f);
                }
                else
                {
                    PlayOneShot(TriggerClips, MuzzlePos(), 1f);
                }
            }

            _wasTriggerDown = triggerDown;

            // This runs after the press-edge check but before canCharge, so dropping under the
            // release threshold unblocks charging in the same frame.
            if (held && hand.Input.TriggerFloat < TriggerReleaseThreshold) _waitRelease = false;

            bool canCharge = triggerDown && hasRounds && !lidOpen && !_waitRelease;

            if (canCharge)
            {
                if (!IsCharging) BeginCharge();

                // The 0.01 floor keeps a zero ChargeTime from dividing by zero; the same guard
                // appears on every timed rate below.
                _charge += dt / Mathf.Max(0.01f, ChargeTime);
                // The burst fires in this frame, and the charge is forced back to 0 before the
                // later steps run, so this frame's tick, beam, glow and display see an empty
                // charge while _burstFade is 1.
                if (_charge >= 1f)
                {
                    _charge = 1f;
                    FireBurst(hand);
                    _charge = 0f;
                    _lastLevelIndex = 0;
                    if (!AutoRepeatWhileHeld) _waitRelease = true;
                }
            }
            else
            {
                // The charge-down clip needs ammo and a shut lid, so charging cut off by an empty
                // magazine or an open lid ends silently.
                if (IsCharging) EndCharge(hasRounds && !lidOpen);
                _charge = Mathf.MoveTowards(_charge, 0f, dt / Mathf.Max(0.01f, ChargeDecayTime));
                if (_charge <= 0f) _lastLevelIndex = 0;
            }

            Charge = _charge;

            // UpdateBurstFade runs last, so the burst frame already shows a faded beam: at 90 fps
            // with 0.15 s the fade starts at about 0.93.
            UpdateTicks();
            UpdateThinBeam(dt, triggerDown, canCharge);
            UpdateBarrelMotion(dt, canCharge);
            UpdateGlow(dt);
            UpdateAudio(dt);
            UpdateDisplay();
            UpdateBurstFade(dt);
        }
        /// <summary>
        /// The hum is restarted only when it is not playing, so a charge begun while the previous
        /// hum fades keeps its playback.
        /// </summary>
        private void BeginCharge()
        {
            IsCharging = true;
            _lastLevelIndex = 0;
            PlayOneShot(ChargeClickClip, MuzzlePos(), 1f);
            if (_chargeLoop != null && ChargeLoopClip != null && !_chargeLoop.isPlaying) _chargeLoop.Play();
        }

        /// <summary>
        /// The 0.08 limit makes a tap too short to build charge end without the charge-down clip.
        /// </summary>
        private void EndCharge(bool playSound)
        {
            IsCharging = false;
            if (playSound && _charge > 0.08f) PlayOneShot(ChargeDownClip, MuzzlePos(), 1f);
        }

        private void CancelCharge(bool playSound)
        {
            if (IsCharging) EndCharge(playSound);
        }

        /// <summary>
        /// A clip plays when floor(charge * ChargeLevels) passes the last recorded tier. With 3
        /// levels the index becomes 1 at a charge of 0.334 and 2 at 0.667, playing clips 0 and 1;
        /// index 3 needs a charge of 1, which the burst resets before this runs. A jump over
        /// several tiers in one frame plays one clip.
        /// </summary>
        private void UpdateTicks()
        {
            if (ChargeLevels <= 0) return;
            int idx = Mathf.FloorToInt(_charge * ChargeLevels);
            if (idx > _lastLevelIndex && ChargeLevelClips != null && ChargeLevelClips.Length > 0)
            {
                int playIdx = Mathf.Clamp(_lastLevelIndex, 0, ChargeLevelClips.Length - 1);
                PlayOneShot(ChargeLevelClips[playIdx], MuzzlePos(), 1f);
                _lastLevelIndex = idx;
            }
        }

        /// <summary>
        /// No magazine counts as empty, and an infinite magazine always counts as loaded.
        /// </summary>
        private bool HasAmmo()
        {
            FVRFireArmMagazine mag = Weapon.Magazine;
            if (mag == null) return false;
            if (mag.IsInfinite) return true;
            return mag.HasARound();
        }

        /// <summary>
        /// Stops as soon as the magazine runs dry, so asking for more rounds than remain takes only
        /// what is there.
        /// </summary>
        private void ConsumeRound(int count)
        {
            FVRFireArmMagazine mag = Weapon.Magazine;
            if (mag == null || mag.IsInfinite) return;
            for (int i = 0; i < count; i++)
            {
                if (!mag.HasARound()) return;
                mag.RemoveRound();
            }
        }

        /// <summary>
        /// One full-range hitscan against the nearest valid collider; the beam, damage, ammo,
        /// audio, recoil, haptics and notifications all happen in this frame.
        /// </summary>
        private void FireBurst(FVRViveHand hand)
        {
            Vector3 origin = MuzzlePos();
            Vector3 dir = MuzzleDir();

            RaycastHit hitInfo;
            float dist;
            bool hit = TraceBeam(origin, dir, BurstBeamRange, out hitInfo, out dist);

            FireBurstVisual(origin, hit ? hitInfo.point : (origin + dir * BurstBeamRange));

            // Size 0.02 with the strong flag gives a decal scale of 0.02 * 6 = 0.12, which
            // SpawnDecal clamps to 0.02.
            if (hit) ApplyDamage(hitInfo, dir, BurstDamageKinetic, BurstDamageThermal, 0.02f, true);

            // consume ammo
            ConsumeRound(Mathf.Max(1, RoundsPerBurst));

            PlayOneShot(BurstClips, origin, 1f);
            PlayOneShot(BurstBodyClip, origin, 1f);
            if (hit) PlayOneShot(FireSizzleClip, hitInfo.point, 0.8f);
            Weapon.Recoil(Weapon.IsTwoHandStabilized(), Weapon.IsForegripStabilized(), Weapon.IsShoulderStabilized(), null, 1f);

            if (hand != null) hand.Buzz(hand.Buzzer.Buzz_GunShot);
            // Both notifications are skipped when their targets are null.
            if (GM.CurrentSceneSettings != null) GM.CurrentSceneSettings.OnShotFired(Weapon);
            if (GM.CurrentPlayerBody != null) GM.CurrentPlayerBody.VisibleEvent(2f);

            // kick the gun a bit if it is dropped rather than held
            if (!Weapon.IsHeld && Weapon.RootRigidbody != null)
            {
                Weapon.RootRigidbody.AddForceAtPosition(-dir * 0.6f, origin, ForceMode.VelocityChange);
            }

            // The spin keeps its target until this time, and the fade starts from 1 for the burst
            // beam and the glow.
            _spinCoastUntil = Time.time + SpinContinueAfterShot;
            _burstFade = 1f;
        }
        private void FireBurstVisual(Vector3 from, Vector3 to)
        {
            if (_burstBeam == null) return;

            _burstBeam.enabled = true;
            _burstBeam.SetPosition(0, from);
            _burstBeam.SetPosition(1, to);
            _burstBeam.startWidth = BurstBeamWidth;
            _burstBeam.endWidth = BurstBeamWidth * 0.35f;
            _burstBeam.startColor = BurstBeamColor;
            _burstBeam.endColor = BurstBeamColor;
        }

        /// <summary>
        /// The fade is linear: alpha and both widths scale by _burstFade, and the line is hidden on
        /// the frame the fade reaches 0.
        /// </summary>
        private void UpdateBurstFade(float dt)
        {
            if (_burstFade <= 0f) return;

            _burstFade = Mathf.MoveTowards(_burstFade, 0f, dt / Mathf.Max(0.01f, BurstBeamDuration));

            Color c = BurstBeamColor;
            c.a *= _burstFade;
            if (_burstBeam != null)
            {
                _burstBeam.startColor = c;
                _burstBeam.endColor = c;
                _burstBeam.startWidth = BurstBeamWidth * _burstFade;
                _burstBeam.endWidth = BurstBeamWidth * 0.35f * _burstFade;
                if (_burstFade <= 0f) _burstBeam.enabled = false;
            }
        }

        /// <summary>
        /// The beam shows only while charging is allowed and the charge is above 0.02, so it
        /// vanishes as soon as charging stops, even while the charge is still draining.
        /// </summary>
        private void UpdateThinBeam(float dt, bool triggerDown, bool canCharge)
        {
            // Beam is on while the player is actively putting on trigger pressure and we can charge.
            bool showBeam = triggerDown && canCharge && _charge > 0.02f;

            if (!showBeam)
            {
                if (_thinBeam != null && _thinBeam.enabled) _thinBeam.enabled = false;
                // Clearing the flag makes the next turn-on play the ignite clip again.
                _beamOnTime = -1f;
                return;
            }

            // One-shot ignition sound at the moment the beam turns on.
            if (_beamOnTime < 0f)
            {
                _beamOnTime = Time.time;
                PlayOneShot(BeamIgniteClip, MuzzlePos(), 1f);
            }

            Vector3 origin = MuzzlePos();
            Vector3 dir = MuzzleDir();

            RaycastHit hitInfo;
            float dist;
            bool hit = TraceBeam(origin, dir, ThinBeamRange, out hitInfo, out dist);

            Vector3 end = hit ? hitInfo.point : (origin + dir * ThinBeamRange);

            if (_thinBeam != null)
            {
                _thinBeam.enabled = true;
                _thinBeam.SetPosition(0, origin);
                _thinBeam.SetPosition(1, end);

                float w = Mathf.Lerp(ThinBeamWidthMin, ThinBeamWidthMax, _charge);
                _thinBeam.startWidth = w;
                _thinBeam.endWidth = w;

                Color c = ThinBeamColor;
                c.a = Mathf.Lerp(0.35f, 1f, _charge) * ThinBeamColor.a;
                _thinBeam.startColor = c;
                _thinBeam.endColor = c;
            }

            // Ticks are gated by time, so there is at most one per frame: about 10 per second at
            // the default 0.1 s on high frame rates, and fewer when frames are longer than the
            // interval.
            if (Time.time >= _nextThinTick)
            {
                _nextThinTick = Time.time + ThinBeamTickInterval;
                if (hit)
                {
                    float dmg = ThinBeamDamageKinetic * Mathf.Lerp(0.45f, 1f, _charge);
                    // The thin beam uses a small 0.006 size, non-strong, and half as much thermal
                    // as kinetic damage.
                    ApplyDamage(hitInfo, dir, dmg, dmg * 0.5f, 0.006f, false);
                }

                if (ThinBeamFireClips != null && ThinBeamFireClips.Length > 0 && Random.value < 0.5f)
                {
                    PlayOneShot(ThinBeamFireClips, origin, 0.55f);
                }
            }
        }
        /// <summary>
        /// When Muzzle is null, the position falls back to half a metre ahead of this transform and
        /// the direction to its forward axis.
        /// </summary>
        private Vector3 MuzzlePos()
        {
            return Muzzle != null ? Muzzle.position : (transform.position + transform.forward * 0.5f);
        }

        private Vector3 MuzzleDir()
        {
            return Muzzle != null ? Muzzle.forward : transform.forward;
        }

        // nearest hit, ignoring our own hierarchy and the player body
        private bool TraceBeam(Vector3 origin, Vector3 dir, float range, out RaycastHit best, out float dist)
        {
            // When nothing valid is hit, dist is left at the full range and best at its default.
            best = default(RaycastHit);
            dist = range;

            // Trigger colliders are skipped; RaycastNonAlloc gives no particular order, so the
            // loop keeps the shortest distance itself.
            int hitCount = Physics.RaycastNonAlloc(origin, dir, _hits, range, RayMask, QueryTriggerInteraction.Ignore);
            if (hitCount <= 0) return false;

            float bestDist = float.MaxValue;
            bool haveBest = false;

            Transform selfRoot = transform.root;
            Transform playerBody = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.transform : null;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit h = _hits[i];
                if (h.collider == null) continue;

                Transform ct = h.collider.transform;
                // Any collider under the same root as this object is skipped, including parents
                // and sibling parts.
                if (ct.root == selfRoot) continue;                       // ourselves
                if (playerBody != null && (ct == playerBody || ct.IsChildOf(playerBody))) continue;

                if (h.distance < bestDist)
                {
                    bestDist = h.distance;
                    best = h;
                    haveBest = true;
                }
            }

            if (!haveBest) return false;
            dist = bestDist;
            return true;
        }

        /// <summary>
        /// Looks for the damage interface on the hit collider's object and then on its attached
        /// rigidbody's object; a target with neither takes no damage but can still get a decal.
        /// </summary>
        private void ApplyDamage(RaycastHit hit, Vector3 dir, float kinetic, float thermal, float size, bool strong)
        {
            IFVRDamageable target = hit.collider.gameObject.GetComponent<IFVRDamageable>();
            if (target == null && hit.collider.attachedRigidbody != null)
            {
                target = hit.collider.attachedRigidbody.gameObject.GetComponent<IFVRDamageable>();
            }

            if (target != null)
            {
                Damage dmg = new Damage();
                dmg.Class = Damage.DamageClass.Projectile;
                dmg.Dam_TotalKinetic = kinetic;
                // Blunt and piercing add up to the kinetic total, split 10 to 90.
                dmg.Dam_Blunt = kinetic * 0.1f;
                dmg.Dam_Piercing = kinetic * 0.9f;
                dmg.Dam_Thermal = thermal;
                dmg.Dam_TotalEnergetic = thermal;
                dmg.point = hit.point;
                dmg.hitNormal = hit.normal;
                dmg.strikeDir = dir;
                dmg.damageSize = size;
                // The source IFF is set only when a player body exists; otherwise the Damage keeps
                // its default.
                if (GM.CurrentPlayerBody != null) dmg.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();

                target.Damage(dmg);
            }

            // Decals are spawned only on colliders with no attached rigidbody.
            if (SpawnDecals && hit.collider.attachedRigidbody == null)
            {
                SpawnDecal(hit, size, strong);
            }
        }

        /// <summary>
        /// Uses the hit object's PMat material, or PM.DefaultMatDef when it has none. Scale is size
        /// times 6 for a burst or 3 for a tick, clamped: a tick gives 0.006 * 3 = 0.018, and a
        /// burst is capped at 0.02.
        /// </summary>
        private void SpawnDecal(RaycastHit hit, float size, bool strong)
        {
            if (GM.Options == null) return;
            if (GM.Options.SimulationOptions.HitDecalMode2 != SimulationOptions.HitDecals.AllHits) return;

            PMat pmat = hit.collider.gameObject.GetComponent<PMat>();
            MatDef matDef = (pmat != null && pmat.MatDef != null) ? pmat.MatDef : PM.DefaultMatDef;
            if (matDef == null) return;

            BulletHoleDecalType decalType = matDef.BulletHoleType;
            if (decalType == BulletHoleDecalType.None) return;

            float scale = Mathf.Clamp(size * (strong ? 6f : 3f), 0.0001f, 0.02f);
            FXM.SpawnBulletDecal(decalType, hit.point, hit.normal, scale);
        }

        #endregion


        #region Barrelbewegung

        /// <summary>
        /// The tilt follows the charge, so after a burst it swings back toward home before rising
        /// again with the next charge.
        /// </summary>
        private void UpdateBarrelMotion(float dt, bool canCharge)
        {
            float target = Mathf.Clamp01(_charge);
            _tiltLerp = Mathf.MoveTowards(_tiltLerp, target, dt / Mathf.Max(0.01f, TiltTime));

            if (TiltPart != null)
            {
                Vector3 e = TiltPart.localEulerAngles;
                TiltPart.localEulerAngles = new Vector3(e.x, e.y, _tiltHomeZ + TiltAngle * _tiltLerp);
            }

            bool coastActive = canCharge || _charge > 0.02f || Time.time < _spinCoastUntil;
            // While active, the target is 35 percent of SpinMaxDps at zero charge, about 437 dps,
            // and rises to 1250 at full charge.
            float targetSpin = coastActive ? SpinMaxDps * Mathf.Clamp01(0.35f + 0.65f * _charge) : 0f;

            // once the spin has stopped, settle the spinning part back to its home angle
            if (targetSpin <= 0.01f && _spinSpeed <= 0.01f && !coastActive)
            {
                _spinAngle = Mathf.MoveTowardsAngle(_spinAngle, 0f, dt * (360f / Mathf.Max(0.05f, SpinReturnTime)));
            }

            _spinSpeed = Mathf.MoveTowards(_spinSpeed, targetSpin, SpinAccelDps2 * dt);
            // The part turns in the negative Z direction, and the wrap keeps the angle from
            // growing without bound.
            _spinAngle -= _spinSpeed * dt;
            if (_spinAngle < -360f) _spinAngle += 360f;

            if (SpinPart != null)
            {
                Vector3 e = SpinPart.localEulerAngles;
                SpinPart.localEulerAngles = new Vector3(e.x, e.y, _spinHomeZ + _spinAngle);
            }
        }

        /// <summary>
        /// The glow target is 0.12 to 1 with the charge while charging and the burst fade
        /// otherwise; it eases at 6 per second, so a full swing takes about 0.17 s.
        /// </summary>
        private void UpdateGlow(float dt)
        {
            float target;
            if (IsCharging) target = Mathf.Lerp(0.12f, 1f, _charge);
            else if (_burstFade > 0f) target = _burstFade;
            else target = 0f;

            _glow = Mathf.MoveTowards(_glow, target, dt * 6f);

            if (HeatRenderers == null || HeatRenderers.Length == 0) return;

            _pb.SetFloat("_EmissionWeight", _glow);
            // The emission toggle is switched on above a weight of 0.01, so a near-zero glow turns
            // it off.
            _pb.SetFloat("_Emission", _glow > 0.01f ? 1f : 0f);
            for (int i = 0; i < HeatRenderers.Length; i++)
            {
                if (HeatRenderers[i] != null) HeatRenderers[i].SetPropertyBlock(_pb);
            }
        }
        #endregion


        #region Audio Update

        /// <summary>
        /// The hum, spin and buzz fade at 3, 4 and 8 volume units per second; each source stops
        /// once its volume falls to 0.001 and starts again when it is wanted.
        /// </summary>
        private void UpdateAudio(float dt)
        {
            if (_chargeLoop != null)
            {
                bool want = ChargeLoopClip != null && (IsCharging || _charge > 0.02f);
                float tv = want ? ChargeLoopMaxVolume * Mathf.Clamp01(_charge) : 0f;
                _chargeLoop.volume = Mathf.MoveTowards(_chargeLoop.volume, tv, dt * 3f);
                if (_chargeLoop.volume <= 0.001f && _chargeLoop.isPlaying) _chargeLoop.Stop();
                else if (want && !_chargeLoop.isPlaying) _chargeLoop.Play();

                _chargeLoop.pitch = Mathf.Lerp(ChargeLoopPitchMin, ChargeLoopPitchMax, _charge);
            }

            if (_spinLoop != null)
            {
                bool want = _spinSpeed > 20f;
                float tv = want ? SpinLoopVolume * Mathf.Clamp01(_spinSpeed / Mathf.Max(1f, SpinMaxDps)) : 0f;
                _spinLoop.volume = Mathf.MoveTowards(_spinLoop.volume, tv, dt * 4f);
                if (_spinLoop.volume <= 0.001f && _spinLoop.isPlaying) _spinLoop.Stop();
                else if (want && !_spinLoop.isPlaying) _spinLoop.Play();

                // Spin pitch goes from 0.85 at rest to 1.15 at SpinMaxDps.
                _spinLoop.pitch = Mathf.Lerp(0.85f, 1.15f, Mathf.Clamp01(_spinSpeed / Mathf.Max(1f, SpinMaxDps)));
            }

            if (_buzzLoop != null)
            {
                // The buzz follows the thin beam's visibility, reaching the default 0.5 volume
                // about 0.06 s after the beam appears.
                bool want = _thinBeam != null && _thinBeam.enabled;
                float tv = want ? BeamBuzzVolume : 0f;
                _buzzLoop.volume = Mathf.MoveTowards(_buzzLoop.volume, tv, dt * 8f);
                if (_buzzLoop.volume <= 0.001f && _buzzLoop.isPlaying) _buzzLoop.Stop();
                else if (want && !_buzzLoop.isPlaying) _buzzLoop.Play();
            }
        }

        /// <summary>
        /// Each call builds a new AudioEvent with the one clip, a fixed volume and a random pitch
        /// within 3 percent, then passes it to SM.PlayGenericSound at pos; a null clip plays
        /// nothing.
        /// </summary>
        private void PlayOneShot(AudioClip clip, Vector3 pos, float volumeScale)
        {
            if (clip == null) return;
            AudioEvent ev = new AudioEvent();
            ev.Clips.Add(clip);
            ev.VolumeRange = new Vector2(OneShotVolume * volumeScale, OneShotVolume * volumeScale);
            ev.PitchRange = new Vector2(0.97f, 1.03f);
            SM.PlayGenericSound(ev, pos);
        }

        /// <summary>
        /// Random.Range with integers excludes the upper bound, so each clip has an equal chance.
        /// </summary>
        private void PlayOneShot(AudioClip[] clips, Vector3 pos, float volumeScale)
        {
            if (clips == null || clips.Length == 0) return;
            int idx = Random.Range(0, clips.Length);
            PlayOneShot(clips[idx], pos, volumeScale);
        }

        // Shows the reload prompt when the magazine is empty, otherwise the current charge.
        private void UpdateDisplay()
        {
            if (Display == null) return;

            if (!HasAmmo())
            {
                Display.ShowReload();
            }

            else
                Display.SetCharge(_charge);
        }
        /// <summary>
        /// Public, and also called from Update on the first frame the gun is held.
        /// </summary>
        public void PlayDrawSound()
        {
            PlayOneShot(DrawClip, MuzzlePos(), 1f);
        }

        /// <summary>
        /// Stops the loops and hides both beams but keeps the charge, spin and fade values, so
        /// re-enabling resumes from them.
        /// </summary>
        private void OnDisable()
        {
            if (_chargeLoop != null) _chargeLoop.Stop();
            if (_spinLoop != null) _spinLoop.Stop();
            if (_buzzLoop != null) _buzzLoop.Stop();
            if (_thinBeam != null) _thinBeam.enabled = false;
            if (_burstBeam != null) _burstBeam.enabled = false;
        }
        #endregion
    }
}
