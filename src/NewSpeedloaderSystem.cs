/*
 * Makes a clip object work as a speedloader that docks onto tube-fed shotguns and lever-action
 * guns and pushes its rounds into their magazines. Update lazily runs Init, which records the
 * loader's local geometry: the nose, the plunger home, the first display bullet and the bullet
 * spacing. Every later pose and sizing step depends on those values. While the loader is held and
 * not docked, UpdateIdle learns a caliber from a round in the other hand and probes nearby
 * colliders for a matching port. Once docked, UpdateAttached locks the clip's pivot to a pose
 * built from the port, the bore and the roll step, and turns hand travel along that axis into
 * rounds fed. ApplyRoundGeometry sizes capacity, tube thickness, display bullets and the eject
 * point from the round mesh's bounds, measured against the reference round. All instances share
 * the static probe buffer and the port cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using FistVR;

namespace Dravirix
{
    /// <summary>
    /// Drop this onto the speedloader prefab. The loader can be rolled in the hand and
    /// snaps onto the loading port of a tube-fed shotgun or lever-action gun brought
    /// near it. Once docked, pushing the loader or its plunger feeds the gun's magazine
    /// one round per PushTravelPerRound of travel.
    ///
    /// The tube thickness, capacity and displayed rounds are refitted to the caliber
    /// the loader holds, measured against the 12ga shell the model was authored around.
    /// </summary>
    [RequireComponent(typeof(FVRFireArmClip))]
    [DefaultExecutionOrder(-1000)]
    public class NewSpeedloaderSystem : MonoBehaviour
    {
        /// <summary>
        /// Init fills this from a descendant named "Handle", ignoring any " (n)" suffix. If this or
        /// PointEnd is still missing, Init disables the component.
        /// </summary>
        [Header("Model References (auto-resolved by child name when empty)")]
        [Tooltip("Grip pivot of the loader (the part the hand holds).")]
        public Transform Handle;
        /// <summary>
        /// Init searches under Handle for another descendant named Handle, and otherwise uses
        /// Handle itself. UpdatePlunger slides it along the loader's forward axis.
        /// </summary>
        [Tooltip("The part that slides when feeding. Leave empty to use a child " +
                 "named Handle under Handle.")]
        public Transform Plunger;
        /// <summary>
        /// Init stores its position in loader space once, as _localNose. Probing, arming and the
        /// snap pose all use that stored point.
        /// </summary>
        [Tooltip("Front tip of the loader. This is what snaps onto the gun's loading port.")]
        public Transform PointEnd;
        /// <summary>
        /// When it is set, Init extends the rear slot position back to 2 mm in front of this point,
        /// which widens the span used to size capacity.
        /// </summary>
        [Tooltip("Rear end of the usable tube, used to measure the stroke length.")]
        public Transform PointBase;
        /// <summary>
        /// ThicknessTargets defaults to this when that array is empty.
        /// </summary>
        [Tooltip("Tube mesh. Its local X/Y scale follows the caliber thickness.")]
        public Transform Tube;
        /// <summary>
        /// Init records each target's local scale. ApplyThickness multiplies only the X and Y of
        /// that recorded scale and keeps Z.
        /// </summary>
        [Tooltip("Extra transforms that should also widen with the caliber (local X/Y).")]
        public Transform[] ThicknessTargets;
        /// <summary>
        /// These are reparented under a generated VisualRoot. When the array is empty, the
        /// "speedloader" child, the plunger and the display bullets are moved instead.
        /// </summary>
        [Tooltip("Model parts that spin with the in-hand rotation preview (auto-filled when empty).")]
        public Transform[] VisualParts;
        /// <summary>
        /// When false, no VisualRoot is created and the preview never spins, but roll presses still
        /// change the docked direction.
        /// </summary>
        [Tooltip("Spin those parts while the loader is in hand, so the rotate key is visible before docking.")]
        public bool SpinInHand = true;

        [Header("Attachment")]
        [Tooltip("Max distance (m) between the nose and the port for an automatic snap.")]
        public float AttachRange = 0.1f;
        /// <summary>
        /// FindPortCandidate compares this with the angle between the loader's forward and the
        /// gun's bore.
        /// </summary>
        [Tooltip("Max angle (deg) between the loader and its ideal snapped direction.")]
        public float AttachConeAngle = 75f;
        /// <summary>
        /// BuildSnapForward sets forward = bore·cos(pitch) − outward·sin(pitch). At 45° that is
        /// (bore − outward) × 0.707.
        /// </summary>
        [Tooltip("Tilt of the loader away from the port, in degrees (45 = the classic speedloader angle).")]
        public float AttachPitch = 45f;
        /// <summary>
        /// ApplySnapPose moves the nose target this far along the snapped forward axis from the
        /// port.
        /// </summary>
        [Tooltip("How far (m) the nose is pushed past the port point. Negative backs it out.")]
        public float PortInset = 0f;
        /// <summary>
        /// Measured in gun space from the hand position at attach. A sideways drift above this, or
        /// a pull back along the axis beyond it, calls Detach(true).
        /// </summary>
        [Tooltip("Sideways or backwards hand travel (m) that pops the loader off.")]
        public float DetachDistance = 0.14f;
        /// <summary>
        /// Every Detach starts this countdown. Caliber learning in UpdateIdle still runs while it
        /// counts down.
        /// </summary>
        [Tooltip("Seconds after a detach during which it will not re-snap.")]
        public float AttachCooldown = 0.6f;

        [Header("Push To Feed")]
        [Tooltip("Hand travel (m) needed per shell. Raise this if feeding feels too touchy.")]
        public float PushTravelPerRound = 0.03f;
        /// <summary>
        /// ApplySnapPose moves the locked position forward by push × this. A 0.06 m push at 0.12
        /// moves it 7.2 mm.
        /// </summary>
        [Tooltip("How much of the push travel the whole loader dips into the port (0 = it stays put).")]
        public float BodyTravelFactor = 0.12f;
        /// <summary>
        /// PlungerTarget returns stroke × the fraction emptied. With 1 of 4 rounds left that is
        /// 0.75 × 0.236 = 0.177 m. The value also widens the free-hand grip zone in ComputePush.
        /// </summary>
        [Tooltip("Plunger travel (m) from full to empty - the local Z it reaches when the loader is empty.")]
        public float HandleStroke = 0.236f;
        /// <summary>
        /// At 0.0001 or below, the plunger offset jumps straight to its target.
        /// </summary>
        [Tooltip("How fast (m/s) the plunger slides to its new step. 0 = snap.")]
        public float PlungerSpeed = 0.5f;
        /// <summary>
        /// ComputePush adds |HandleStroke| to this, so the grab zone around the plunger's home
        /// covers its whole slide.
        /// </summary>
        [Tooltip("Radius (m) around the plunger home position where the free hand can push it.")]
        public float HandleGripRadius = 0.06f;
        /// <summary>
        /// Below this push, FeedRounds resets the dispatched count, so the next stroke counts its
        /// rounds from the first step again.
        /// </summary>
        [Tooltip("Push travel (m) below which the feeder re-arms for the next push.")]
        public float ReArmThreshold = 0.008f;

        [Header("Caliber Display")]
        [Tooltip("Extra shift (m) of every displayed shell along the loader axis. Positive = towards the mouth.")]
        public float DisplayAxisBias = 0f;
        /// <summary>
        /// Wherever it is used, it is raised to at least 0.8. The pitch is round length × factor,
        /// with a floor of 0.004 m.
        /// </summary>
        [Tooltip("Shell spacing as a fraction of the round length. 1 = shoulder to shoulder, below 1 packs tighter like the authored model.")]
        public float DisplayPackFactor = 0.95f;
        /// <summary>
        /// Only rounds longer than the reference move the eject point, so shorter rounds leave it
        /// at its authored position.
        /// </summary>
        [Tooltip("How far (m) the ejection point walks forward per metre of extra round length.")]
        public float EjectLengthFactor = 1f;
        /// <summary>
        /// Copied into the clip's IsDropInLoadable in Init and on every geometry refit.
        /// </summary>
        [Tooltip("Let loose rounds dropped onto the loader load themselves.")]
        public bool AllowDropInLoad = true;

        [Header("Caliber Auto Fit")]
        [Tooltip("Re-fit when the loader is empty and a round of another caliber is held near it.")]
        public bool AutoFitCaliber = true;
        /// <summary>
        /// Measured from PointEnd's current world position, or from the loader root when PointEnd
        /// is missing.
        /// </summary>
        [Tooltip("Radius (m) around the loader's nose within which an offered round re-fits the caliber. Keep it small so walking past ammo does not retype the loader.")]
        public float CaliberLearnRange = 0.12f;
        /// <summary>
        /// Caps every computed capacity, including the one raised to keep rounds already loaded.
        /// Values below 1 act as 1.
        /// </summary>
        [Tooltip("Max shells the loader may hold after expanding its display bullets.")]
        public int MaxRounds = 12;
        /// <summary>
        /// Init floors this at 0.005 m to get _refLen. It is also the fallback bullet spacing when
        /// the display bullets cannot be measured.
        /// </summary>
        [Tooltip("Length (m) of the master round the model was authored around - H3VR's 12ga shell mesh.")]
        public float RefRoundLength = 0.0625f;
        /// <summary>
        /// Init floors this at 0.001 m to get _refDia.
        /// </summary>
        [Tooltip("Diameter (m) of the master round - H3VR's 12ga shell mesh.")]
        public float RefRoundDiameter = 0.0225f;
        /// <summary>
        /// Bounds the ratio of measured diameter to reference diameter. At master scale the
        /// thickness is 1 and this clamp does not apply.
        /// </summary>
        [Tooltip("Clamp for the caliber thickness multiplier.")]
        public float MinTubeScale = 0.45f;
        /// <summary>
        /// Upper bound of the same thickness clamp.
        /// </summary>
        public float MaxTubeScale = 1.6f;

        [Header("Rotation")]
        [Tooltip("Roll of the model around its own axis, in degrees. 180 puts the handle under the tube.")]
        public float BaseRoll = 180f;
        /// <summary>
        /// OutwardFor rotates about the bore by _rollStep × this, and the preview spins VisualRoot
        /// by the same product. _rollStep has no wrap, so it can grow or shrink without limit.
        /// </summary>
        [Tooltip("Degrees per press, applied around the gun's bore (bottom / side / top / other side).")]
        public float RollStep = 90f;

        [Header("Debug")]
        public bool DebugLog = false;
        /// <summary>
        /// Only checked by OnDrawGizmosSelected.
        /// </summary>
        public bool DrawGizmos = true;

        /// <summary>
        /// Found in Awake; without it the component disables itself.
        /// </summary>
        FVRFireArmClip _clip;
        /// <summary>
        /// The docked gun, or null while idle. Detach briefly restores it so the gun's own remove
        /// sound can be looked up.
        /// </summary>
        FVRFireArm _gun;
        /// <summary>
        /// Re-read from _gun.Magazine on every attached frame.
        /// </summary>
        FVRFireArmMagazine _mag;

        /// <summary>
        /// Set only at the end of a completed Init. Until then, Update calls Init again.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Detach clears it. UpdateIdle sets it back once the nose is more than 1.5 × AttachRange
        /// from _lastPortWorld.
        /// </summary>
        bool _armed = true;            // re-arms once the loader has drifted away from its port
        bool _attached;
        /// <summary>
        /// True once the free hand's starting point on the plunger has been recorded for the
        /// current grab.
        /// </summary>
        bool _otherPushing;
        float _cooldown;
        /// <summary>
        /// Roll presses change it by one each. It is used both for the docked direction and for the
        /// preview spin.
        /// </summary>
        int _rollStep;
        /// <summary>
        /// The latest push distance, clamped between 0 and TotalPushTravel.
        /// </summary>
        float _push;
        /// <summary>
        /// Rounds fed during the current push stroke. FeedRounds compares it against multiples of
        /// the step.
        /// </summary>
        int _dispatched;

        Vector3 _localNose;
        /// <summary>
        /// The holding hand's position in gun space at the moment of attach. It is the baseline for
        /// push and for pull-off.
        /// </summary>
        Vector3 _attachHandLocal;
        /// <summary>
        /// The free hand's gun-space position when it first entered the plunger zone.
        /// </summary>
        Vector3 _otherStartLocal;
        /// <summary>
        /// The port position from the last attach or attached frame. It is used for re-arming and
        /// for the gizmo line.
        /// </summary>
        Vector3 _lastPortWorld;

        Transform _visualRoot;
        /// <summary>
        /// The plunger's local position relative to its parent, taken after VisualRoot reparenting.
        /// </summary>
        Vector3 _plungerHome;
        /// <summary>
        /// The plunger's position in loader-root space, taken before reparenting. It is the centre
        /// of the free-hand grab zone.
        /// </summary>
        Vector3 _plungerHomeRootLocal;
        /// <summary>
        /// The current slide distance, eased toward PlungerTarget.
        /// </summary>
        float _plungerOffset;

        Vector3[] _thicknessBase;
        /// <summary>
        /// The first display bullet's position in loader space. Every bullet slot is laid out from
        /// it.
        /// </summary>
        Vector3 _ammoBaseLocal;
        /// <summary>
        /// The authored eject point. ApplyEjectPosition always starts from this, so repeated refits
        /// do not add up.
        /// </summary>
        Vector3 _ejectBaseLocal;
        /// <summary>
        /// The signed Z step between the first two authored bullets. Its sign gives the direction
        /// the column runs.
        /// </summary>
        float _ammoSpacing;
        /// <summary>
        /// The Z of the last slot. Together with _ammoBaseLocal it sets the span that non-master
        /// capacities are fitted into.
        /// </summary>
        float _ammoRearZ;
        float _usableLength;
        /// <summary>
        /// The gun-space direction that OutwardFor starts from before projecting and rolling.
        /// </summary>
        Vector3 _manualBaseLocal = Vector3.down;

        /// <summary>
        /// Starting at -1 makes the first held Update sanitise the rounds even if the count is 0.
        /// </summary>
        int _lastRoundCount = -1;
        /// <summary>
        /// The authored capacity, either the display bullet count or the clip capacity. A
        /// master-scale round keeps it.
        /// </summary>
        int _capacityBase = 4;
        /// <summary>
        /// _fittedLen is the length of the currently fitted round, used by CurrentBulletSpacing.
        /// </summary>
        float _refLen, _refDia, _fittedLen;
        /// <summary>
        /// True when the last fit matched the reference round. The authored spacing is then kept.
        /// </summary>
        bool _masterFit;

        // Donor loader whose state is copied over once this one is initialised.
        NewSpeedloaderSystem _inheritSource;

        // Overlap-sphere probe buffer, reused every frame
        static readonly Collider[] ProbeBuffer = new Collider[32];
        // Port transform per gun instance
        static readonly Dictionary<int, Transform> PortCache = new Dictionary<int, Transform>();

        // ------------------------------------------------------------------ //
        // Lifecycle
        // ------------------------------------------------------------------ //

        void Awake()
        {
            // The required-component attribute normally guarantees this component, but the check
            // below still covers a missing one.
            _clip = GetComponent<FVRFireArmClip>();
            if (_clip == null)
            {
                Debug.LogError("[Speedloader] needs to sit on an FVRFireArmClip", this);
                enabled = false;
                return;
            }
            // Runs in Awake, before Init, so an interface exists from the first frame.
            EnsureClipInterface();
        }

        void Start()
        {
            // If Init leaves _ready false without disabling the component, Update tries again each
            // frame.
            Init();
        }

        /// <summary>
        /// Gives the clip a disabled interface object when it has none.
        /// </summary>
        void EnsureClipInterface()
        {
            // A clip that already has an interface is left alone.
            if (_clip.Interface != null) { return; }
            var ifaceGo = new GameObject("ClipInterface");
            // Parented without keeping world position, so it sits at the loader's origin.
            ifaceGo.transform.SetParent(transform, false);
            var iface = ifaceGo.AddComponent<FVRFireArmClipInterface>();
            iface.Clip = _clip;
            _clip.Interface = iface;
            // The object is left inactive after it is wired to the clip.
            ifaceGo.SetActive(false);
            if (DebugLog) { Debug.Log("[Speedloader] injected a missing FVRFireArmClipInterface", this); }
        }

        /// <summary>
        /// Releases the port when the loader is disabled.
        /// </summary>
        void OnDisable()
        {
            // Unlocks the pivot and restores collider layers with no sound, so a disabled loader
            // is not left frozen on a gun.
            if (_attached) { Detach(false); }
        }

        void Update()
        {
            // Update does nothing else until Init has succeeded.
            if (!_ready) { Init(); if (!_ready) { return; } }

            if (_cooldown > 0f) { _cooldown -= Time.deltaTime; }

            // The hand currently holding the clip, or null when it is not held.
            var hand = _clip.m_hand;

            // A loader that is not held never stays docked. Visuals still update, so the plunger
            // keeps easing and the bullets stay aligned.
            if (hand == null)
            {
                if (_attached) { Detach(false); }
                UpdatePlunger();
                UpdatePreviewRotation();
                AlignBullets();
                return;
            }

            // Rotation stays free while held, docked or not.
            if (HandleRotateInput(hand))
            {
                // Plays the clip's affix sound at the loader as feedback for one roll step.
                SM.PlayGenericSound(_clip.AffixClip, transform.position);
            }

            // Rotation input is handled first, so this frame's snap pose already uses the new roll
            // step.
            if (_attached) { UpdateAttached(hand); }
            else { UpdateIdle(hand); }

            // Sanitising and slot filling run only when the round count changes, which keeps their
            // asset lookups out of most frames.
            if (_clip.m_numRounds != _lastRoundCount)
            {
                _lastRoundCount = _clip.m_numRounds;
                SanitizeLoadedRounds(_clip.RoundType);
                FillEmptyRoundSlots();
            }

            // Visuals are updated last, so they show this frame's feeding and docking.
            UpdatePlunger();
            UpdatePreviewRotation();
            AlignBullets();
        }

        void Init()
        {
            // Init runs once. It cannot run before Awake has found the clip.
            if (_ready || _clip == null) { return; }

            if (Handle == null) { Handle = FindChild("Handle"); }
            if (PointEnd == null) { PointEnd = FindChild("Point_End"); }
            if (PointBase == null) { PointBase = FindChild("Point_Base"); }
            if (Tube == null) { Tube = FindChild("Tube"); }

            // The nose and the grip are both needed for every pose calculation. Without them the
            // component turns itself off.
            if (PointEnd == null || Handle == null)
            {
                Debug.LogError("[Speedloader] could not find Point_End / Handle on " + name +
                               " - assign them in the inspector.", this);
                enabled = false;
                return;
            }

            // We run with an early execution order, so on a freshly spawned instance
            // the pool may still be empty. Rebuild it here.
            RepairClipStateIfNeeded();

            // First looks for a nested "Handle" below the grip. If there is none, the whole grip
            // acts as the plunger.
            if (Plunger == null) { Plunger = FindChildUnder(Handle, "Handle"); }
            if (Plunger == null) { Plunger = Handle; }

            // Captured in root space before EnsureVisualRoot reparents anything, so the snap math
            // ignores the preview spin.
            _localNose = transform.InverseTransformPoint(PointEnd.position);
            // Captured before the plunger is moved under VisualRoot, so the grab zone centre stays
            // in root space.
            _plungerHomeRootLocal = transform.InverseTransformPoint(Plunger.position);

            // Default the thickness targets to the tube when none were wired up.
            if (ThicknessTargets == null || ThicknessTargets.Length == 0)
            {
                // With no Tube either, the array is empty and thickness changes do nothing.
                ThicknessTargets = Tube != null ? new[] { Tube } : new Transform[0];
            }
            _thicknessBase = new Vector3[ThicknessTargets.Length];
            for (int i = 0; i < ThicknessTargets.Length; i++)
            {
                // A missing target is recorded with a unit scale, and ApplyThickness skips it
                // later.
                _thicknessBase[i] = ThicknessTargets[i] != null ? ThicknessTargets[i].localScale : Vector3.one;
            }

            if (_clip.DisplayBullets != null && _clip.DisplayBullets.Length > 0)
            {
                // Authored capacity is taken from the display bullet count when there are display
                // bullets.
                _capacityBase = _clip.DisplayBullets.Length;
                // If the first bullet is missing, the column starts at 90% of the nose's Z.
                Vector3 firstLocal = _clip.DisplayBullets[0] != null
                    ? transform.InverseTransformPoint(_clip.DisplayBullets[0].transform.position)
                    : new Vector3(0f, 0f, _localNose.z * 0.9f);
                _ammoBaseLocal = firstLocal;

                // Spacing defaults to the positive reference length and is replaced by the
                // measured gap when it exceeds 2 mm. Bullets at Z 0.10 and 0.04 give a spacing of
                // −0.06.
                float spacing = RefRoundLength;
                if (_clip.DisplayBullets.Length > 1 && _clip.DisplayBullets[1] != null)
                {
                    Vector3 secondLocal =
                        transform.InverseTransformPoint(_clip.DisplayBullets[1].transform.position);
                    float delta = secondLocal.z - firstLocal.z;
                    if (Mathf.Abs(delta) > 0.002f) { spacing = delta; }
                }
                _ammoSpacing = spacing;
            }
            else
            {
                // With no display bullets, the clip capacity (at least 1) is used, and the column
                // starts near the nose and runs backward by one reference length per slot.
                _capacityBase = Mathf.Max(1, _clip.m_capacity);
                _ammoBaseLocal = new Vector3(0f, 0f, _localNose.z * 0.9f);
                _ammoSpacing = -RefRoundLength;
            }
            // Rear slot Z = base + spacing × (capacity − 1). With base 0.10, spacing −0.06 and
            // capacity 4 this gives −0.08.
            _ammoRearZ = _ammoBaseLocal.z + _ammoSpacing * (Mathf.Max(1, _capacityBase) - 1);

            // Measure the usable tube to the rear point when there is one.
            if (PointBase != null)
            {
                // Min keeps the lower Z. A PointBase at −0.15 moves the rear from −0.08 to −0.148,
                // which widens the span for refits.
                float baseZ = transform.InverseTransformPoint(PointBase.position).z;
                _ammoRearZ = Mathf.Min(_ammoRearZ, baseZ + 0.002f);
                _usableLength = Mathf.Max(0.01f,
                    Mathf.Abs(_ammoBaseLocal.z - baseZ) + Mathf.Abs(_ammoSpacing));
            }
            else
            {
                _usableLength = Mathf.Max(0.01f, Mathf.Abs(_ammoBaseLocal.z - _ammoRearZ));
            }

            if (DebugLog)
            {
                var objw = _clip.ObjectWrapper;
                Debug.Log(string.Format(
                    "[Speedloader] measure: item={0} obj={1} bullets={2} baseZ={3:F4} spacing={4:F4} " +
                    "rearZ={5:F4} usable={6:F4} pointEnd={7:F4} tubeZ={8:F2} stroke={9:F3}",
                    name,
                    objw != null ? objw.ItemID : "?",
                    _clip.DisplayBullets == null ? 0 : _clip.DisplayBullets.Length,
                    _ammoBaseLocal.z, _ammoSpacing, _ammoRearZ, _usableLength,
                    _localNose.z,
                    Tube != null ? Tube.localScale.z : 0f, HandleStroke));
            }

            // The round the model was authored around (H3VR's 12ga shell).
            _refLen = Mathf.Max(0.005f, RefRoundLength);
            // _fittedLen starts at the reference length, so spacing has a value before any refit.
            _refDia = Mathf.Max(0.001f, RefRoundDiameter);
            _fittedLen = _refLen;

            // Recorded once, so ApplyEjectPosition can always offset from the authored point.
            if (_clip.RoundEjectionPos != null) { _ejectBaseLocal = _clip.RoundEjectionPos.localPosition; }

            _clip.IsDropInLoadable = AllowDropInLoad;
            // Runs after the root-space captures above. _plungerHome is read next, after
            // reparenting, so it is in the new parent's space.
            EnsureVisualRoot();
            _plungerHome = Plunger.localPosition;

            _manualBaseLocal = Vector3.down;
            // Done before ApplyRoundGeometry, so a loader spawned already holding rounds is sized
            // for their caliber.
            AdoptCaliberFromLoadedRounds();

            // clearRounds is false, so rounds that were loaded or default-filled survive the first
            // sizing.
            ApplyRoundGeometry(_clip.RoundType, false);
            _clip.UpdateBulletDisplay();
            AlignBullets();
            // Runs after this loader's own sizing, so the donor's scales and positions overwrite
            // it.
            if (_inheritSource != null) { InheritState(_inheritSource); _inheritSource = null; }

            _ready = true;

            if (DebugLog)
            {
                Debug.Log(string.Format(
                    "[Speedloader] ready: roundType={0} rounds={1}/{2} refLen={3:F4} refDia={4:F4} " +
                    "spacing={5:F4} baseZ={6:F4} rearZ={7:F4} usable={8:F4}",
                    _clip.RoundType, _clip.m_numRounds, _clip.m_capacity,
                    _refLen, _refDia, _ammoSpacing, _ammoBaseLocal.z, _ammoRearZ, _usableLength));
            }
        }

        /// <summary>
        /// Rebuilds the round pool when the clip's own setup has not produced one
        /// large enough for its capacity.
        /// </summary>
        void RepairClipStateIfNeeded()
        {
            // Returns early when the round array already holds at least the capacity, counting
            // capacity as at least 1.
            if (_clip.LoadedRounds != null && _clip.LoadedRounds.Length >= Mathf.Max(1, _clip.m_capacity)) { return; }

            if (DebugLog) { Debug.LogWarning("[Speedloader] clip Awake did not finish - rebuilding round state", this); }

            int cap = Mathf.Max(1, _clip.m_capacity);
            // The old array is dropped, and the count restarts at 0 before the default pattern is
            // added.
            _clip.LoadedRounds = new FVRFireArmClip.FVRLoadedRound[cap];
            _clip.m_numRounds = 0;
            _clip.m_capacity = cap;

            if (_clip.DefaultLoadingPattern != null && _clip.DefaultLoadingPattern.Classes != null)
            {
                // Adds no more default classes than the capacity allows.
                int n = Mathf.Min(_clip.DefaultLoadingPattern.Classes.Length, cap);
                for (int i = 0; i < n; i++)
                {
                    _clip.AddRound(_clip.DefaultLoadingPattern.Classes[i], false, false);
                }
            }

            // Refreshes the display so the rebuilt pool is shown.
            _clip.UpdateBulletDisplay();
        }

        /// <summary>
        /// Puts the model parts under one child so the in-hand rotation preview
        /// spins only them.
        /// </summary>
        void EnsureVisualRoot()
        {
            // Runs at most once, and only when spin previews are enabled.
            if (!SpinInHand || _visualRoot != null) { return; }

            var go = new GameObject("VisualRoot");
            _visualRoot = go.transform;
            // VisualRoot is created at identity under the loader, so reparented parts keep their
            // place until it rotates.
            _visualRoot.SetParent(transform, false);

            var moved = new List<Transform>();
            if (VisualParts != null && VisualParts.Length > 0)
            {
                for (int i = 0; i < VisualParts.Length; i++)
                {
                    if (VisualParts[i] != null) { moved.Add(VisualParts[i]); }
                }
            }
            else
            {
                // The fallback set is the "speedloader" mesh child, the plunger (unless it is that
                // same child) and every display bullet.
                Transform shell = FindChild("speedloader");
                if (shell != null) { moved.Add(shell); }
                if (Plunger != null && Plunger != shell) { moved.Add(Plunger); }
                if (_clip.DisplayBullets != null)
                {
                    for (int i = 0; i < _clip.DisplayBullets.Length; i++)
                    {
                        if (_clip.DisplayBullets[i] != null) { moved.Add(_clip.DisplayBullets[i].transform); }
                    }
                }
            }

            for (int i = 0; i < moved.Count; i++)
            {
                Transform t = moved[i];
                // Skips VisualRoot itself and parts already under it. Reparenting VisualRoot under
                // itself would be invalid.
                if (t == null || t == _visualRoot) { continue; }
                if (t.parent == _visualRoot) { continue; }
                // worldPositionStays is true, so nothing visibly moves when it is reparented.
                t.SetParent(_visualRoot, true);
            }
        }

        // ------------------------------------------------------------------ //
        // Docking
        // ------------------------------------------------------------------ //

        void UpdateIdle(FVRViveHand hand)
        {
            // Runs before the cooldown and arming checks, so a caliber can be learned right after
            // pulling the loader off.
            UpdateCaliberFromHeldRound(hand);

            if (_cooldown > 0f) { return; }

            if (!_armed)
            {
                Vector3 nose = transform.TransformPoint(_localNose);
                // Re-arms only once the nose has moved 1.5 × AttachRange away from the last port.
                // This stops an instant re-snap to the same gun.
                if (Vector3.Distance(nose, _lastPortWorld) > AttachRange * 1.5f) { _armed = true; }
                else { return; }
            }

            Vector3 portPos, bore, faceNormal;
            FVRFireArm gun = FindPortCandidate(out portPos, out bore, out faceNormal);
            if (gun == null) { return; }
            // An empty loader never docks.
            if (_clip.m_numRounds <= 0) { return; }
            // A gun with no magazine, or a full one, is not docked.
            if (gun.Magazine == null || gun.Magazine.IsFull()) { return; }

            // The gun's round type and the loader's must match exactly; the mismatch is only
            // logged.
            if (gun.RoundType != _clip.RoundType)
            {
                if (DebugLog)
                {
                    Debug.Log(string.Format(
                        "[Speedloader] port found on {0} but it takes {1} and the loader holds {2}",
                        gun.name, gun.RoundType, _clip.RoundType));
                }
                return;
            }

            // Docks onto the gun that FindPortCandidate scored best.
            Attach(gun, portPos, bore, faceNormal);
        }

        FVRFireArm FindPortCandidate(out Vector3 portPos, out Vector3 bore, out Vector3 faceNormal)
        {
            portPos = Vector3.zero;
            bore = Vector3.forward;
            faceNormal = Vector3.up;

            Vector3 nose = transform.TransformPoint(_localNose);
            Vector3 forward = transform.forward;
            // Probes every layer and includes triggers. The shared buffer keeps at most 32
            // colliders, so more than that are missed.
            int hits = Physics.OverlapSphereNonAlloc(nose, AttachRange + 0.06f, ProbeBuffer, -1,
                QueryTriggerInteraction.Collide);

            FVRFireArm best = null;
            float bestScore = float.MaxValue;
            Vector3 bestPort = Vector3.zero;
            Vector3 bestBore = Vector3.forward;
            Vector3 bestNormal = Vector3.up;

            for (int i = 0; i < hits; i++)
            {
                Collider col = ProbeBuffer[i];
                // Each slot is cleared as it is read, so the static buffer keeps no old collider
                // references.
                ProbeBuffer[i] = null;
                if (col == null) { continue; }

                FVRFireArm gun = col.GetComponentInParent<FVRFireArm>();
                // A gun equal to _gun is skipped, as are guns that are neither tube-fed nor
                // lever-action.
                if (gun == null || gun == _gun || !IsSupportedGun(gun)) { continue; }
                // Only guns with an integrated magazine have a port this loader can feed.
                if (gun.Magazine == null || !gun.Magazine.IsIntegrated) { continue; }

                Vector3 candPort, candBore, candNormal;
                if (!TryGetPort(gun, out candPort, out candBore, out candNormal)) { continue; }

                float dist = Vector3.Distance(candPort, nose);
                if (dist > AttachRange) { continue; }

                float angle = Vector3.Angle(forward, candBore);
                if (angle > AttachConeAngle) { continue; }

                // The distance in centimetres plus the angle in degrees. A port 0.05 m away at 20°
                // scores 25 and beats one 0.02 m away at 40°, which scores 42.
                float score = dist * 100f + angle;
                // On equal scores the collider found first is kept.
                if (score >= bestScore) { continue; }

                bestScore = score;
                best = gun;
                bestPort = candPort;
                bestBore = candBore;
                bestNormal = candNormal;
            }

            // If nothing qualified, the defaults set above are returned with a null gun.
            portPos = bestPort;
            bore = bestBore;
            faceNormal = bestNormal;
            return best;
        }

        static bool IsSupportedGun(FVRFireArm gun)
        {
            // These two gun types are the only ones this loader supports.
            return gun is TubeFedShotgun || gun is LeverActionFirearm;
        }

        static bool TryGetPort(FVRFireArm gun, out Vector3 portPos, out Vector3 bore, out Vector3 faceNormal)
        {
            portPos = Vector3.zero;
            bore = Vector3.forward;
            faceNormal = Vector3.up;

            Transform port = ResolvePortTransform(gun);
            if (port == null) { return false; }

            portPos = port.position;
            bore = BoreDirection(gun);

            // The face normal runs from the bore line through the gun's origin out to the port. A
            // port on that line falls back to the gun's down direction.
            Vector3 fromGun = portPos - gun.transform.position;
            Vector3 onAxis = gun.transform.position + bore * Vector3.Dot(fromGun, bore);
            Vector3 offAxis = portPos - onAxis;
            if (offAxis.sqrMagnitude < 1e-06f) { faceNormal = -gun.transform.up; }
            else { faceNormal = offAxis.normalized; }
            return true;
        }

        static Transform ResolvePortTransform(FVRFireArm gun)
        {
            // The cache is keyed by instance ID. A destroyed port fails the null check and is
            // resolved again.
            int id = gun.GetInstanceID();
            Transform cached;
            if (PortCache.TryGetValue(id, out cached) && cached != null) { return cached; }

            Transform port = null;

            LeverActionFirearm lever = gun as LeverActionFirearm;
            // Search order: a lever gun's loading gate, a shotgun's reload well, any reload well
            // found in the children (inactive ones too), and finally the magazine transform.
            if (lever != null && lever.LoadingGate != null) { port = lever.LoadingGate; }

            if (port == null)
            {
                TubeFedShotgun shotgun = gun as TubeFedShotgun;
                if (shotgun != null && shotgun.ReloadTriggerWell != null) { port = shotgun.ReloadTriggerWell.transform; }
            }

            if (port == null)
            {
                FVRFireArmReloadTriggerWell[] wells = gun.GetComponentsInChildren<FVRFireArmReloadTriggerWell>(true);
                if (wells != null && wells.Length > 0 && wells[0] != null) { port = wells[0].transform; }
            }

            if (port == null && gun.Magazine != null) { port = gun.Magazine.transform; }

            // When the cache grows past 256 entries it is emptied in one go, not evicted one entry
            // at a time.
            if (PortCache.Count > 256) { PortCache.Clear(); }
            // A null result is stored too, but the lookup above treats it as a miss, so it is
            // retried on the next call.
            PortCache[id] = port;
            return port;
        }

        static Vector3 BoreDirection(FVRFireArm gun)
        {
            Vector3 dir = gun.transform.forward;
            Transform muzzle = gun.GetMuzzle();
            if (muzzle == null) { muzzle = gun.MuzzlePos; }
            if (muzzle != null)
            {
                Vector3 toMuzzle = muzzle.position - gun.transform.position;
                // The muzzle direction replaces transform.forward only when the muzzle is more
                // than 2 mm (0.0004 squared) from the gun's origin.
                if (toMuzzle.sqrMagnitude > 0.0004f) { dir = toMuzzle.normalized; }
            }
            return dir;
        }

        Vector3 OutwardFor(FVRFireArm gun, Vector3 bore)
        {
            // Starts from gun-down, removes the part along the bore, and then falls back to world
            // up and then to bore × right when the result is degenerate.
            Vector3 outward = gun.transform.TransformDirection(_manualBaseLocal);
            outward -= bore * Vector3.Dot(outward, bore);
            if (outward.sqrMagnitude < 1e-06f) { outward = Vector3.up - bore * Vector3.Dot(Vector3.up, bore); }
            if (outward.sqrMagnitude < 1e-06f) { outward = Vector3.Cross(bore, Vector3.right); }
            outward.Normalize();
            // The roll is applied about the bore. With a 90° step, step 1 turns the outward
            // direction from under the gun to its side.
            return Quaternion.AngleAxis(_rollStep * RollStep, bore) * outward;
        }

        Vector3 BuildSnapForward(FVRFireArm gun, Vector3 bore)
        {
            Vector3 outward = OutwardFor(gun, bore);
            float pitch = AttachPitch * Mathf.Deg2Rad;
            // If the pitched vector collapses, the bore itself is used as forward.
            Vector3 forward = (bore * Mathf.Cos(pitch) - outward * Mathf.Sin(pitch)).normalized;
            if (forward.sqrMagnitude < 0.01f) { forward = bore; }
            return forward;
        }

        Quaternion BuildSnapRotation(FVRFireArm gun, Vector3 bore)
        {
            Vector3 outward = OutwardFor(gun, bore);
            Vector3 forward = BuildSnapForward(gun, bore);
            // Up is the outward direction with its forward part removed, so LookRotation gets a
            // perpendicular up. The same fallbacks as OutwardFor apply.
            Vector3 up = outward - forward * Vector3.Dot(outward, forward);
            if (up.sqrMagnitude < 1e-06f) { up = Vector3.up - forward * Vector3.Dot(Vector3.up, forward); }
            if (up.sqrMagnitude < 1e-06f) { up = Vector3.Cross(forward, Vector3.right); }
            up.Normalize();
            Quaternion look = Quaternion.LookRotation(forward, up);
            // BaseRoll turns the model about its own axis after it is aimed. The tooltip gives 180
            // as putting the handle under the tube.
            return look * Quaternion.AngleAxis(BaseRoll, Vector3.forward);
        }

        void Attach(FVRFireArm gun, Vector3 portPos, Vector3 bore, Vector3 faceNormal)
        {
            _gun = gun;
            _mag = gun.Magazine;
            _attached = true;
            _push = 0f;
            _dispatched = 0;
            _otherPushing = false;
            _lastPortWorld = portPos;
            // Stored in gun space, so moving the gun does not count as hand travel.
            _attachHandLocal = gun.transform.InverseTransformPoint(_clip.m_hand.Input.Pos);

            _clip.IsPivotLocked = true;
            // Colliders move to the "NoCol" layer while docked. Detach puts them back on
            // "Default".
            _clip.SetAllCollidersToLayer(false, "NoCol");

            // Push 0 seats the loader at its resting snap pose.
            ApplySnapPose(portPos, bore, 0f);
            // Being attached resets the preview spin, because the roll is now part of the snap
            // rotation.
            UpdatePreviewRotation();
            UpdatePlunger();
            PlayGunAudio(FirearmAudioEventType.MagazineIn, _clip.AffixClip, transform.position);

            if (DebugLog)
            {
                Debug.Log(string.Format("[Speedloader] snapped to {0} ({1}) steps={2}",
                    gun.name, gun.GetType().Name, _rollStep));
            }
        }

        void Detach(bool playSound)
        {
            // The old gun is kept so the remove sound can use its audio set after the fields are
            // cleared.
            FVRFireArm oldGun = _gun;
            _attached = false;
            _gun = null;
            _mag = null;
            _push = 0f;
            _dispatched = 0;
            _otherPushing = false;

            if (_clip != null)
            {
                _clip.IsPivotLocked = false;
                _clip.SetAllCollidersToLayer(false, "Default");
                if (playSound && oldGun != null)
                {
                    // _gun is restored briefly because PlayGunAudio and GunAudioFor read the gun
                    // from it.
                    _gun = oldGun;
                    PlayGunAudio(FirearmAudioEventType.MagazineOut, _clip.RemoveClip, transform.position);
                    _gun = null;
                }
            }

            // Every detach, including one caused by disabling, starts the cooldown and disarms.
            _cooldown = AttachCooldown;
            _armed = false;
            UpdatePlunger();
            if (DebugLog) { Debug.Log("[Speedloader] detached"); }
        }

        void ApplySnapPose(Vector3 portPos, Vector3 bore, float push)
        {
            Quaternion rot = BuildSnapRotation(_gun, bore);
            Vector3 forward = rot * Vector3.forward;
            Vector3 noseTarget = portPos + forward * PortInset;
            // Moves the root so that the rotated local nose lands on the target.
            Vector3 pos = noseTarget - rot * _localNose;
            // Example: PortInset 0 and a push of 0.05 with a factor of 0.12 move the body 6 mm
            // toward the port.
            pos += forward * (push * BodyTravelFactor);
            _clip.PivotLockPos = pos;
            _clip.PivotLockRot = rot;
        }

        void UpdateAttached(FVRViveHand hand)
        {
            // Detaches silently if the gun is gone or no longer has a magazine.
            if (_gun == null || !IsSupportedGun(_gun) || _gun.Magazine == null)
            {
                Detach(false);
                return;
            }

            _mag = _gun.Magazine;

            Vector3 portPos, bore, faceNormal;
            if (!TryGetPort(_gun, out portPos, out bore, out faceNormal))
            {
                Detach(false);
                return;
            }

            _lastPortWorld = portPos;
            Quaternion rot = BuildSnapRotation(_gun, bore);
            Vector3 forward = rot * Vector3.forward;
            // The axis is expressed in gun space, to match the gun-space hand positions.
            Vector3 axisLocal = _gun.transform.InverseTransformDirection(forward);
            Vector3 handLocal = _gun.transform.InverseTransformPoint(hand.Input.Pos);

            // Push is worked out before the pose and the feed, so both use this frame's value.
            _push = ComputePush(hand, axisLocal);
            ApplySnapPose(portPos, bore, _push);
            FeedRounds(_push);

            Vector3 travel = handLocal - _attachHandLocal;
            float along = Vector3.Dot(travel, axisLocal);
            Vector3 lateral = travel - axisLocal * along;
            // Example with DetachDistance 0.14: pulling back 0.15 along the axis gives −0.15,
            // which is below −0.14, so the loader pops off. Pushing forward never detaches.
            if (lateral.magnitude > DetachDistance || along < -DetachDistance)
            {
                if (DebugLog)
                {
                    Debug.Log(string.Format("[Speedloader] pulled off: lateral={0:F3} along={1:F3}",
                        lateral.magnitude, along));
                }
                Detach(true);
            }
        }

        float TotalPushTravel()
        {
            float perRound = Mathf.Max(0.004f, PushTravelPerRound);
            // Example: 0.03 per round × capacity 5 = 0.15 m. A capacity of 0 counts as 1.
            return perRound * Mathf.Max(1, _clip.m_capacity);
        }

        /// <summary>
        /// Push travel along the loader axis, from the holding hand or from the free
        /// hand gripping near the plunger, whichever is further.
        /// </summary>
        float ComputePush(FVRViveHand hand, Vector3 axisLocal)
        {
            float total = TotalPushTravel();
            Vector3 handLocal = _gun.transform.InverseTransformPoint(hand.Input.Pos);
            // Only forward travel counts, capped at the total. Pulling back gives 0, not a
            // negative push.
            float handPush = Mathf.Clamp(Vector3.Dot(handLocal - _attachHandLocal, axisLocal), 0f, total);

            float otherPush = 0f;
            bool otherOnPlunger = false;
            FVRViveHand other = hand.OtherHand;
            // The free hand pushes only while it is gripping and holding nothing.
            if (other != null && other.Input.IsGrabbing && other.CurrentInteractable == null)
            {
                Vector3 plungerWorld = transform.TransformPoint(_plungerHomeRootLocal);
                // The zone is measured around the plunger's root-space home, not its current slid
                // position.
                otherOnPlunger = Vector3.Distance(other.Input.Pos, plungerWorld) <= HandleGripRadius + Mathf.Abs(HandleStroke);
                if (otherOnPlunger)
                {
                    Vector3 otherLocal = _gun.transform.InverseTransformPoint(other.Input.Pos);
                    if (!_otherPushing)
                    {
                        _otherPushing = true;
                        // The first frame in the zone sets the baseline, so later push is measured
                        // from where the grab began.
                        _otherStartLocal = otherLocal;
                    }
                    otherPush = Mathf.Clamp(Vector3.Dot(otherLocal - _otherStartLocal, axisLocal), 0f, total);
                }
            }
            // Leaving the zone, or letting go, clears the baseline so the next grab starts fresh.
            if (!otherOnPlunger) { _otherPushing = false; }

            // Whichever hand pushed further drives feeding; the two values are not added.
            return Mathf.Max(handPush, otherPush);
        }

        /// <summary>
        /// With a round of another caliber in the free hand, an empty loader re-types itself.
        /// </summary>
        void UpdateCaliberFromHeldRound(FVRViveHand hand)
        {
            if (!AutoFitCaliber) { return; }

            if (hand == null || hand.OtherHand == null) { return; }

            var round = hand.OtherHand.CurrentInteractable as FVRFireArmRound;
            if (round == null) { return; }

            // Spent shells are not a caliber to learn from.
            if (round.IsSpent) { return; }

            Vector3 nose = PointEnd != null ? PointEnd.position : transform.position;
            // The round must be near the nose, so rounds carried past at a distance do not change
            // the caliber.
            if (Vector3.Distance(round.transform.position, nose) > CaliberLearnRange) { return; }

            // A round of the current caliber changes nothing.
            if (round.RoundType == _clip.RoundType) { return; }

            if (_clip.m_numRounds <= 0)
            {
                FitCaliber(round.RoundType);
            }
            else
            {
                // A loader that already holds rounds is only re-typed to a round whose
                // class and mesh match the rounds it holds.
                if (_clip.LoadedRounds == null || _clip.LoadedRounds[0] == null) { return; }
                // The first loaded round must have the same class, and the same mesh when both
                // meshes are known.
                if (_clip.LoadedRounds[0].LR_Class != round.RoundClass) { return; }

                Mesh meshA = _clip.LoadedRounds[0].LR_Mesh;
                Mesh meshB = AM.GetRoundMesh(round.RoundType, round.RoundClass);
                if (meshA != null && meshB != null && meshA != meshB) { return; }

                // The type is switched without clearing. The loaded rounds keep their class and
                // stay in place.
                _clip.RoundType = round.RoundType;
                ApplyRoundGeometry(round.RoundType, false);

                if (DebugLog)
                {
                    Debug.Log("[Speedloader] re-typed a loaded loader to " + round.RoundType +
                              " from a matching round (rounds kept: " + _clip.m_numRounds + ")");
                }
            }
        }

        /// <summary>
        /// Refits the empty tube to a new caliber.
        /// </summary>
        void FitCaliber(FireArmRoundType type)
        {
            // Only empty loaders are refitted here. The loaded-loader path lives in
            // UpdateCaliberFromHeldRound.
            if (!AutoFitCaliber || _clip == null) { return; }
            if (_clip.RoundType == type) { return; }

            // Never tear the slots out from under rounds that are already in it.
            if (_clip.m_numRounds > 0) { return; }

            _clip.RoundType = type;
            // clearRounds is true, so every slot is emptied after resizing.
            ApplyRoundGeometry(type, true);
            if (DebugLog) { Debug.Log("[Speedloader] re-fitted to " + type); }
        }

        void ApplyRoundGeometry(FireArmRoundType type, bool clearRounds)
        {
            // Starts from the reference size and keeps it unless a mesh for the first listed class
            // gives a length above 2 mm or a diameter above 0.5 mm.
            float len = _refLen;
            float dia = _refDia;

            FireArmRoundClass roundClass;
            Mesh roundMesh;

            if (TryPickSampleClass(type, out roundClass))
            {
                roundMesh = AM.GetRoundMesh(type, roundClass);
                if (roundMesh != null)
                {
                    float meshLen, meshDia;
                    MeasureRound(roundMesh, out meshLen, out meshDia);
                    if (meshLen > 0.002f) { len = meshLen; }
                    if (meshDia > 0.0005f) { dia = meshDia; }
                }
            }

            // A round at the master's own scale keeps the authored capacity and spacing.
            bool masterScale = Mathf.Abs(len / _refLen - 1f) < 0.02f
                            && Mathf.Abs(dia / _refDia - 1f) < 0.06f;
            // Tolerances are 2% on length and 6% on diameter. A round 0.0630 long against 0.0625
            // is 0.8% off and counts as master scale.
            _masterFit = masterScale;
            int newCapacity;
            if (masterScale)
            {
                newCapacity = _capacityBase;
            }
            else
            {
                float span = Mathf.Abs(_ammoBaseLocal.z - _ammoRearZ);
                float pitch = Mathf.Max(0.004f, len * Mathf.Max(0.8f, DisplayPackFactor));
                // Slots fit the span at one pitch each, plus the first slot. A span of 0.18 with a
                // 0.045 round at 0.95 gives a pitch of 0.04275, floor 4.21 = 4, so 5 slots.
                newCapacity = Mathf.FloorToInt(span / pitch) + 1;
            }
            newCapacity = Mathf.Clamp(newCapacity, 1, Mathf.Max(1, MaxRounds));
            // Raised to hold the rounds already loaded, then capped again by MaxRounds.
            newCapacity = Mathf.Clamp(Mathf.Max(newCapacity, _clip.m_numRounds), 1, Mathf.Max(1, MaxRounds));
            EnsureBulletCount(newCapacity);

            // The round array only ever grows. Old entries are copied across unless this refit
            // clears them.
            if (_clip.LoadedRounds == null || _clip.LoadedRounds.Length < newCapacity)
            {
                FVRFireArmClip.FVRLoadedRound[] oldRounds = _clip.LoadedRounds;
                _clip.LoadedRounds = new FVRFireArmClip.FVRLoadedRound[newCapacity];
                if (!clearRounds && oldRounds != null)
                {
                    int keep = Mathf.Min(oldRounds.Length, _clip.LoadedRounds.Length);
                    for (int i = 0; i < keep; i++) { _clip.LoadedRounds[i] = oldRounds[i]; }
                }
            }
            _clip.m_capacity = newCapacity;

            if (clearRounds)
            {
                _clip.m_numRounds = 0;
                for (int i = 0; i < _clip.LoadedRounds.Length; i++) { _clip.LoadedRounds[i] = null; }
            }
            else if (_clip.m_numRounds > newCapacity)
            {
                // If MaxRounds forced the capacity below the loaded count, the count is cut down
                // to it.
                _clip.m_numRounds = newCapacity;
            }

            // Tube diameter follows the round, but never at the master's own scale.
            float thickness = masterScale ? 1f : Mathf.Clamp(dia / _refDia, MinTubeScale, MaxTubeScale);

            // Stored for CurrentBulletSpacing, which lays out the display at this round's pitch.
            _fittedLen = len;

            FillEmptyRoundSlots();
            ApplyThickness(thickness);
            // Runs after capacity and thickness, and is followed by sanitising, so new empty
            // rounds get meshes before the display refresh.
            ApplyEjectPosition(len);

            _clip.IsDropInLoadable = AllowDropInLoad;
            SanitizeLoadedRounds(type);
            _clip.UpdateBulletDisplay();
            AlignBullets();

            if (DebugLog)
            {
                Debug.Log(string.Format(
                    "[Speedloader] fit {0}: len={1:F4} dia={2:F4} cap={3} spacing={4:F4} thick={5:F2} ejectZ={6:F4} " +
                    "master={7} span={8:F4} capBase={9} bullets={10}",
                    type, len, dia, newCapacity, CurrentBulletSpacing(newCapacity), thickness,
                    _clip.RoundEjectionPos != null ? _clip.RoundEjectionPos.localPosition.z : 0f,
                    masterScale, Mathf.Abs(_ammoBaseLocal.z - _ammoRearZ), _capacityBase,
                    _clip.DisplayBullets == null ? 0 : _clip.DisplayBullets.Length));
            }
        }

        void ApplyThickness(float scale)
        {
            if (ThicknessTargets == null || _thicknessBase == null) { return; }
            for (int i = 0; i < ThicknessTargets.Length; i++)
            {
                Transform t = ThicknessTargets[i];
                // Targets added after Init have no recorded scale and are skipped.
                if (t == null || i >= _thicknessBase.Length) { continue; }
                Vector3 b = _thicknessBase[i];
                // Only the cross-section scales. Z keeps its recorded value, so the tube length
                // stays the same.
                t.localScale = new Vector3(b.x * scale, b.y * scale, b.z);
            }
        }

        static bool TryPickSampleClass(FireArmRoundType type, out FireArmRoundClass roundClass)
        {
            // The first class listed for the type is used as a sample. When none is found the
            // output stays FMJ and the method returns false.
            roundClass = FireArmRoundClass.FMJ;
            try
            {
                var allClasses = AM.STypeClassLists;
                if (allClasses == null) { return false; }

                List<FireArmRoundClass> classes;
                if (!allClasses.TryGetValue(type, out classes)) { return false; }
                if (classes == null || classes.Count == 0) { return false; }

                roundClass = classes[0];
                return true;
            }
            catch (Exception)
            {
                // Any exception from the ammo tables is treated as "no class found".
                return false;
            }
        }

        /// <summary>
        /// Pushes hand travel along the loader axis through to the magazine.
        /// </summary>
        void FeedRounds(float push)
        {
            // Nothing is fed without a magazine.
            if (_mag == null) { return; }

            if (push < ReArmThreshold) { _dispatched = 0; }

            int capacity = Mathf.Max(1, _clip.m_capacity);
            float step = PushTravelPerRound > 0.004f
                ? PushTravelPerRound
                : TotalPushTravel() / capacity;

            // Example: step 0.03 and push 0.065. Round 1 needs 0.0295, round 2 needs 0.0595, and
            // round 3 would need 0.0895, so 2 rounds are fed.
            while (_dispatched < capacity && push >= (_dispatched + 1) * step - 0.0005f)
            {
                // Stops without counting when the clip is empty, the magazine is full or the types
                // differ. The same push retries on later frames.
                if (!TryFeedOneRound()) { return; }
                _dispatched++;
            }
        }

        void PlayGunAudio(FirearmAudioEventType type, AudioEvent fallback, Vector3 pos)
        {
            // Use the gun's own sound when its audio set has clips for the event,
            // otherwise the loader's fallback.
            AudioEvent ev = GunAudioFor(type);
            // The gun's own event plays only when its audio set has clips for it. Otherwise the
            // loader's fallback plays at the given position.
            if (ev != null && ev.Clips != null && ev.Clips.Count > 0 && _gun != null)
            {
                _gun.PlayAudioEvent(type, 1f);
            }
            else if (fallback != null)
            {
                SM.PlayGenericSound(fallback, pos);
            }
        }

        AudioEvent GunAudioFor(FirearmAudioEventType type)
        {
            FVRFirearmAudioSet set = _gun != null ? _gun.AudioClipSet : null;
            if (set == null) { return null; }

            switch (type)
            {
                case FirearmAudioEventType.MagazineIn: return set.MagazineIn;
                case FirearmAudioEventType.MagazineOut: return set.MagazineOut;
                case FirearmAudioEventType.MagazineInsertRound: return set.MagazineInsertRound;
                case FirearmAudioEventType.MagazineEjectRound: return set.MagazineEjectRound;
            }
            // Other event types have no mapping here and use the fallback.
            return null;
        }

        /// <summary>
        /// Moves one round out of the clip and into the gun's magazine.
        /// </summary>
        bool TryFeedOneRound()
        {
            if (_clip.m_numRounds <= 0) { return false; }
            if (_mag == null || _mag.IsFull()) { return false; }

            FireArmRoundType roundType = _clip.RoundType;
            // Checked again here because the loader can be retyped while docked.
            if (_gun == null || _gun.RoundType != roundType) { return false; }

            // Takes the clip's next round class before adding the same class to the magazine, so
            // the total number of rounds is unchanged.
            FireArmRoundClass roundClass = _clip.RemoveRoundReturnClass();
            PlayGunAudio(FirearmAudioEventType.MagazineInsertRound, _clip.LoadFromClipToMag, _gun.transform.position);
            _mag.AddRound(roundClass, false, true);

            if (DebugLog)
            {
                Debug.Log(string.Format("[Speedloader] fed 1 ({0}) -> mag {1}/{2}",
                    roundClass, _mag.m_numRounds, _mag.m_capacity));
            }
            return true;
        }

        // ------------------------------------------------------------------ //
        // Rotation + plunger
        // ------------------------------------------------------------------ //

        bool HandleRotateInput(FVRViveHand hand)
        {
            if (hand == null) { return false; }

            bool forward = hand.Input.AXButtonDown;
            bool back = false;
            // Touchpad east and west also step the roll, but only outside streamlined mode. AX can
            // only step forward.
            if (!hand.IsInStreamlinedMode)
            {
                if (hand.Input.TouchpadEastDown) { forward = true; }
                if (hand.Input.TouchpadWestDown) { back = true; }
            }

            if (!forward && !back) { return false; }

            // When both forward and back are pressed in one frame, forward wins.
            _rollStep += forward ? 1 : -1;
            if (DebugLog)
            {
                Debug.Log("[Speedloader] rotate step " + _rollStep + " (in hand=" + (_visualRoot != null) + ")");
            }
            return true;
        }

        void UpdatePreviewRotation()
        {
            if (_visualRoot == null) { return; }
            // Docked, the preview is zero, because the snap rotation already applies the roll
            // about the bore.
            float angle = _attached ? 0f : _rollStep * RollStep;
            _visualRoot.localRotation = Quaternion.AngleAxis(angle, Vector3.forward);
        }

        void UpdatePlunger()
        {
            if (Plunger == null) { return; }

            float target = PlungerTarget();
            float speed = Mathf.Max(0f, PlungerSpeed);
            _plungerOffset = speed > 0.0001f
                ? Mathf.MoveTowards(_plungerOffset, target, speed * Time.deltaTime)
                : target;

            // The loader's forward axis is converted into the plunger parent's space, so the slide
            // follows the tube even under a spun VisualRoot.
            Vector3 axis = Plunger.parent != null
                ? Plunger.parent.InverseTransformVector(transform.forward)
                : Vector3.forward;
            // The offset is applied from the home position recorded after reparenting.
            Plunger.localPosition = _plungerHome + axis * _plungerOffset;
        }

        float PlungerTarget()
        {
            int capacity = Mathf.Max(1, _clip.m_capacity);
            int rounds = Mathf.Clamp(_clip.m_numRounds, 0, capacity);
            // The fraction emptied runs from 0 when full to 1 when empty. The count is clamped
            // first, so an overfull clip still reads as full.
            float emptied = 1f - (float)rounds / capacity;
            return HandleStroke * emptied;
        }

        // ------------------------------------------------------------------ //
        // Sizing + display
        // ------------------------------------------------------------------ //

        void AlignBullets()
        {
            if (_clip.DisplayBullets == null || _clip.DisplayBullets.Length == 0) { return; }

            int capacity = Mathf.Max(1, _clip.m_capacity);
            // One spacing is used for every slot, so the column stays evenly spaced.
            float spacing = CurrentBulletSpacing(capacity);

            for (int i = 0; i < _clip.DisplayBullets.Length; i++)
            {
                GameObject bullet = _clip.DisplayBullets[i];
                if (bullet == null) { continue; }

                Transform t = bullet.transform;
                Vector3 local = new Vector3(_ammoBaseLocal.x, _ammoBaseLocal.y,
                    _ammoBaseLocal.z + i * spacing + DisplayAxisBias);
                Vector3 world = transform.TransformPoint(local);

                if (_clip.DisplayMeshFilters != null && i < _clip.DisplayMeshFilters.Length)
                {
                    MeshFilter mf = _clip.DisplayMeshFilters[i];
                    if (mf != null && mf.mesh != null)
                    {
                        Vector3 centre = Vector3.Scale(mf.mesh.bounds.center, t.lossyScale);
                        // Offsets by the mesh's scaled bounds centre, so the mesh's centre lands
                        // on the slot and not its pivot.
                        if (centre.sqrMagnitude > 1e-07f) { world -= t.rotation * centre; }
                    }
                }

                t.position = world;
            }
        }

        float CurrentBulletSpacing(int capacity)
        {
            // A master-scale fit keeps the authored gap when it is more than 2 mm.
            if (_masterFit && Mathf.Abs(_ammoSpacing) > 0.002f) { return _ammoSpacing; }

            float pitch = Mathf.Max(0.004f, _fittedLen * Mathf.Max(0.8f, DisplayPackFactor));
            // Otherwise the pitch comes from the fitted length, with the sign of the authored
            // spacing. A near-zero authored spacing counts as negative.
            return Mathf.Sign(Mathf.Abs(_ammoSpacing) < 0.0001f ? -1f : _ammoSpacing) * pitch;
        }

        /// <summary>
        /// Clones the last display bullet until there are enough for the capacity.
        /// </summary>
        void EnsureBulletCount(int needed)
        {
            if (needed <= 0) { return; }

            var bullets = new List<GameObject>(_clip.DisplayBullets ?? new GameObject[0]);
            // Only grows. With no bullet to copy, or enough already, nothing changes.
            if (bullets.Count == 0 || bullets.Count >= needed) { return; }

            var filters = new List<MeshFilter>(_clip.DisplayMeshFilters ?? new MeshFilter[0]);
            var renderers = new List<Renderer>(_clip.DisplayRenderers ?? new Renderer[0]);

            GameObject template = bullets[bullets.Count - 1];
            if (template == null) { return; }

            int guard = 0;
            // The guard allows at most 32 clones per call.
            while (bullets.Count < needed && guard++ < 32)
            {
                // Clones the last bullet under the same parent and leaves it inactive for the
                // clip's display update.
                GameObject copy = Instantiate(template, template.transform.parent);
                copy.name = template.name + "_x" + bullets.Count;
                copy.SetActive(false);
                bullets.Add(copy);
                filters.Add(copy.GetComponent<MeshFilter>());
                renderers.Add(copy.GetComponent<Renderer>());
            }

            // The three display arrays are replaced together, so they stay the same length and
            // index-aligned.
            _clip.DisplayBullets = bullets.ToArray();
            _clip.DisplayMeshFilters = filters.ToArray();
            _clip.DisplayRenderers = renderers.ToArray();
            if (DebugLog) { Debug.Log("[Speedloader] display bullets expanded to " + bullets.Count); }
        }

        void ApplyEjectPosition(float len)
        {
            Transform ejectPos = _clip != null ? _clip.RoundEjectionPos : null;
            if (ejectPos == null) { return; }

            Vector3 b = _ejectBaseLocal;
            // Example: a 0.0725 round against 0.0625 at factor 1 moves the eject point 0.01 m
            // along local Z.
            b.z += Mathf.Max(0f, len - _refLen) * Mathf.Max(0f, EjectLengthFactor);
            ejectPos.localPosition = b;
        }

        /// <summary>
        /// A loader that already holds rounds takes on the caliber of those rounds.
        /// </summary>
        void AdoptCaliberFromLoadedRounds()
        {
            if (!AutoFitCaliber) { return; }

            if (_clip.m_numRounds <= 0
                || _clip.LoadedRounds == null
                || _clip.LoadedRounds.Length == 0) { return; }

            // Only the first loaded round is checked to decide the caliber.
            if (_clip.LoadedRounds[0] == null) { return; }

            FireArmRoundType type;
            if (!TryTypeFromLoadedRound(_clip.LoadedRounds[0], out type)) { return; }

            if (DebugLog)
            {
                var lr = _clip.LoadedRounds[0];
                Debug.Log(string.Format(
                    "[Speedloader] adopt check: class={0} fromRounds={1} current={2} mesh={3} wrapper={4} rounds={5}",
                    lr.LR_Class, type, _clip.RoundType,
                    lr.LR_Mesh != null ? lr.LR_Mesh.name : "null",
                    lr.LR_ObjectWrapper != null ? lr.LR_ObjectWrapper.RoundType.ToString() : "null",
                    _clip.m_numRounds));
            }

            // The same caliber needs no refit.
            if (type == _clip.RoundType) { return; }

            _clip.RoundType = type;
            // The rounds are kept; only the geometry follows the adopted type.
            ApplyRoundGeometry(type, false);
            if (DebugLog) { Debug.Log("[Speedloader] adopted caliber from loaded rounds: " + type); }
        }

        /// <summary>
        /// Names the caliber a loaded round belongs to.
        /// </summary>
        /// <remarks>
        /// The round's own object wrapper is tried first, then its mesh, and only
        /// then the caliber that lists the round's class.
        /// </remarks>
        static bool TryTypeFromLoadedRound(FVRFireArmClip.FVRLoadedRound lr, out FireArmRoundType type)
        {
            type = FireArmRoundType.a10_7JSH40;
            if (lr == null) { return false; }

            // A wrapper type is trusted only when the ammo tables list it.
            if (lr.LR_ObjectWrapper != null && IsKnownType(lr.LR_ObjectWrapper.RoundType))
            {
                type = lr.LR_ObjectWrapper.RoundType;
                return true;
            }

            if (lr.LR_Mesh != null)
            {
                try
                {
                    // Returns the first listed type whose mesh for this class is the same mesh
                    // object the round holds.
                    List<FireArmRoundType> types = AM.STypeList;
                    if (types != null)
                    {
                        for (int i = 0; i < types.Count; i++)
                        {
                            Mesh m = AM.GetRoundMesh(types[i], lr.LR_Class);
                            if (m != null && m == lr.LR_Mesh)
                            {
                                type = types[i];
                                return true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // The last resort is the first caliber that lists this class, which can be ambiguous
            // when several calibers share it.
            return TryTypeOfClass(lr.LR_Class, out type);
        }

        static bool IsKnownType(FireArmRoundType type)
        {
            try
            {
                List<FireArmRoundType> types = AM.STypeList;
                // Returns false when the list is null or lookup throws.
                if (types != null) { return types.Contains(type); }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Remembers a donor loader whose tube shape is copied once this one is initialised.
        /// </summary>
        public void InheritFrom(NewSpeedloaderSystem src)
        {
            // Only stored here. Init applies it after this loader's own setup and then clears it.
            _inheritSource = src;
        }

        void InheritState(NewSpeedloaderSystem src)
        {
            if (src == null) { return; }

            if (ThicknessTargets != null && src.ThicknessTargets != null)
            {
                // Scales are copied index by index, up to the shorter of the two arrays.
                int n = Mathf.Min(ThicknessTargets.Length, src.ThicknessTargets.Length);
                for (int i = 0; i < n; i++)
                {
                    Transform from = src.ThicknessTargets[i];
                    Transform to = ThicknessTargets[i];
                    if (from != null && to != null) { to.localScale = from.localScale; }
                }
            }

            // Looks up each named child by name in both hierarchies, so the two prefabs need
            // matching child names.
            CopyTransformState(src.transform, "Tube");
            CopyTransformState(src.transform, "Base");
            CopyTransformState(src.transform, "Point_End");
            CopyTransformState(src.transform, "EjectPos");

            if (src.DebugLog)
            {
                var dstObj = _clip.ObjectWrapper;
                var srcObj = src._clip.ObjectWrapper;
                Debug.Log(string.Format(
                    "[Speedloader] dup-inherit: roundType={0} rounds={1} bullets={2}/{3} tubeZ={4}/{5} " +
                    "baseZ={6:F4}/{7:F4} pointEnd={8:F4}/{9:F4} obj={10}/{11}",
                    _clip.RoundType, _clip.m_numRounds,
                    _clip.DisplayBullets == null ? 0 : _clip.DisplayBullets.Length,
                    src._clip.DisplayBullets == null ? 0 : src._clip.DisplayBullets.Length,
                    ScaleOf("Tube"), ScaleOf(src.transform, "Tube"),
                    _ammoBaseLocal.z, src._ammoBaseLocal.z,
                    _localNose.z, src._localNose.z,
                    dstObj != null ? dstObj.ItemID : "?",
                    srcObj != null ? srcObj.ItemID : "?"));
            }
        }

        void CopyTransformState(Transform srcRoot, string childName)
        {
            Transform from = FindByName(srcRoot, childName);
            Transform to = FindByName(transform, childName);
            // Returns without copying when either child is missing or both are the same transform.
            if (from == null || to == null || from == to) { return; }

            to.localScale = from.localScale;
            to.localPosition = from.localPosition;
        }

        string ScaleOf(string childName) { return ScaleOf(transform, childName); }

        /// <summary>
        /// Used only in the debug log; reports "?" for a missing child.
        /// </summary>
        static string ScaleOf(Transform root, string childName)
        {
            Transform t = FindByName(root, childName);
            return t != null ? t.localScale.ToString("F2") : "?";
        }

        static Transform FindByName(Transform root, string name)
        {
            if (root == null) { return null; }
            // Checks direct children (or a path) first, then searches depth-first. Unlike
            // FindChild, it does not strip a " (n)" suffix.
            Transform t = root.Find(name);
            if (t != null) { return t; }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = FindByName(root.GetChild(i), name);
                if (child != null) { return child; }
            }
            return null;
        }

        /// <summary>
        /// Lets a UniversalSpeedloaderClip fill any empty round slots.
        /// </summary>
        void FillEmptyRoundSlots()
        {
            UniversalSpeedloaderClip usc = _clip as UniversalSpeedloaderClip;
            // Only a UniversalSpeedloaderClip is asked to fill its empty slots. Other clips are
            // left as they are.
            if (usc != null) { usc.EnsureNoNullRoundSlots(); }
        }

        /// <summary>
        /// Fills in a missing mesh, material or object wrapper on every loaded round.
        /// </summary>
        void SanitizeLoadedRounds(FireArmRoundType type)
        {
            // An empty loader has nothing to sanitise.
            if (_clip == null || _clip.LoadedRounds == null || _clip.m_numRounds <= 0) { return; }

            FireArmRoundClass sampleClass;
            if (!TryPickSampleClass(type, out sampleClass)) { return; }

            Mesh roundMesh = AM.GetRoundMesh(type, sampleClass);
            Material roundMat = AM.GetRoundMaterial(type, sampleClass);
            FVRObject roundWrapper = AM.GetRoundSelfPrefab(type, sampleClass);

            // Only the first m_numRounds entries are touched, and only the missing mesh, material
            // or wrapper of each.
            int n = Mathf.Min(_clip.m_numRounds, _clip.LoadedRounds.Length);
            for (int i = 0; i < n; i++)
            {
                var lr = _clip.LoadedRounds[i];
                if (lr == null) { continue; }

                if (lr.LR_Mesh == null) { lr.LR_Mesh = roundMesh; }
                if (lr.LR_Material == null) { lr.LR_Material = roundMat; }
                if (lr.LR_ObjectWrapper == null) { lr.LR_ObjectWrapper = roundWrapper; }
            }
        }

        static bool TryTypeOfClass(FireArmRoundClass roundClass, out FireArmRoundType type)
        {
            type = FireArmRoundType.a10_7JSH40;
            try
            {
                if (AM.STypeClassLists == null) { return false; }

                // Searches the class lists first; the first caliber listing the class wins.
                foreach (KeyValuePair<FireArmRoundType, List<FireArmRoundClass>> kv in AM.STypeClassLists)
                {
                    List<FireArmRoundClass> cls = kv.Value;
                    if (cls == null) { continue; }
                    for (int i = 0; i < cls.Count; i++)
                    {
                        if (cls[i] == roundClass) { type = kv.Key; return true; }
                    }
                }

                // STypeDic also keys classes the class lists may omit.
                if (AM.STypeDic != null)
                {
                    foreach (var caliber in AM.STypeDic)
                    {
                        var byClass = caliber.Value;
                        if (byClass != null && byClass.ContainsKey(roundClass))
                        {
                            type = caliber.Key;
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the ammo tables means no type was found.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Sorts the mesh bounds: the longest side is the length, the middle one the diameter.
        /// </summary>
        static void MeasureRound(Mesh mesh, out float length, out float diameter)
        {
            // This swap sequence sorts the three sizes. A 0.02 × 0.0625 × 0.022 bounds gives
            // length 0.0625 and diameter 0.022.
            Vector3 size = mesh.bounds.size;
            float small = size.x;
            float mid = size.y;
            float large = size.z;
            if (small > mid) { float tmp = small; small = mid; mid = tmp; }
            if (mid > large) { float tmp = mid; mid = large; large = tmp; }
            if (small > mid) { float tmp = small; small = mid; mid = tmp; }
            length = large;
            diameter = mid;
        }

        /// <summary>
        /// Finds a transform below root by name, ignoring a " (n)" clone suffix.
        /// </summary>
        static Transform FindChildUnder(Transform root, string wanted)
        {
            if (root == null) { return null; }
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // The root itself is skipped, so a grip named Handle does not match itself.
                if (all[i] == root) { continue; }
                string n = all[i].name;
                int cut = n.IndexOf(" (");
                // The name is cut at " (" only when that text does not start it, so "Handle (1)"
                // matches "Handle".
                if (cut > 0) { n = n.Substring(0, cut); }
                if (n == wanted) { return all[i]; }
            }
            return null;
        }

        Transform FindChild(string wanted)
        {
            // Includes inactive objects and the root, and returns the first match in hierarchy
            // order.
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                string n = all[i].name;
                int cut = n.IndexOf(" (");
                if (cut > 0) { n = n.Substring(0, cut); }
                if (n == wanted) { return all[i]; }
            }
            return null;
        }

        // ------------------------------------------------------------------ //
        // Debug
        // ------------------------------------------------------------------ //

        [ContextMenu("Speedloader: Dump State")]
        void DumpState()
        {
            // Also works before Awake, when the menu is used in the editor.
            if (_clip == null) { _clip = GetComponent<FVRFireArmClip>(); }
            if (_clip == null)
            {
                Debug.Log("[Speedloader] no FVRFireArmClip on this object", this);
                return;
            }

            Debug.Log(string.Format(
                "[Speedloader] attached={0} gun={1} roundType={2} rounds={3}/{4} refLen={5:F4} refDia={6:F4} " +
                "spacing={7:F4} baseZ={8:F4} rearZ={9:F4} steps={10} stroke={11:F3}",
                _attached, _gun != null ? _gun.name : "none", _clip.RoundType,
                _clip.m_numRounds, _clip.m_capacity, _refLen, _refDia, _ammoSpacing,
                _ammoBaseLocal.z, _ammoRearZ, _rollStep, HandleStroke), this);
        }

        void OnDrawGizmosSelected()
        {
            if (!DrawGizmos) { return; }
            // The search may run in the editor before Init has filled the field.
            if (PointEnd == null) { PointEnd = FindChild("Point_End"); }
            if (PointEnd == null) { return; }

            Gizmos.color = new Color(0.2f, 0.9f, 1f, 0.35f);
            Gizmos.DrawWireSphere(PointEnd.position, AttachRange);

            // The green line and sphere show the last port only while the loader is docked.
            if (_attached && _gun != null)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawLine(PointEnd.position, _lastPortWorld);
                Gizmos.DrawWireSphere(_lastPortWorld, 0.02f);
            }
        }
    }
}
