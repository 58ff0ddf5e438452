using FistVR;
using UnityEngine;

namespace Dravirix
{
    /// <summary>
    /// Hinged battery bay cover.
    ///
    /// OPEN: while the weapon is held, a hand near the release lever pressing grip, trigger or
    /// the B/Y button opens the cover. Shortly after it starts opening, the installed cell is
    /// ejected and pushed clear of the bay.
    ///
    /// CLOSE: once the slap cooldown has passed, a hand moving quickly through the slap point
    /// swings the cover shut.
    /// </summary>
    public class ChargeRifleBatteryLid : MonoBehaviour
    {
        [Header("References")]
        public FVRFireArm Weapon;

        [Tooltip("Pivot of the battery cover. Rotates from its authored pose to OpenLocalEuler.")]
        public Transform LidPivot;

        [Tooltip("The little release lever under the receiver. A hand squeezing here opens the bay.")]
        public Transform ReleaseLever;

        [Tooltip("Point a hand has to sweep through to slap the cover shut. Defaults to the lid pivot.")]
        public Transform SlapPoint;

        [Header("Motion")]
        [Tooltip("Cover rotation while open, in degrees around the pivot's local axes.")]
        public Vector3 OpenLocalEuler = new Vector3(0f, 0f, -115f);
        public float OpenTime = 0.20f;
        public float CloseTime = 0.09f;

        [Tooltip("Seconds after the lid starts opening before the cell is released.")]
        public float EjectDelay = 0.1f;

        [Tooltip("Push given to the ejected cell, in world space, so it pops clear of the bay.")]
        public Vector3 EjectVelocity = new Vector3(0f, 0.7f, 0.1f);
        public float EjectSpin = 90f;

        [Header("Interaction")]
        [Tooltip("How close a hand must be to the release lever to open the bay.")]
        public float ReleaseProximity = 0.09f;

        [Tooltip("How close a hand must come to the cover to slap it shut.")]
        public float SlapProximity = 0.14f;

        [Tooltip("Minimum hand speed toward the cover for a slap, in m/s.")]
        public float SlapMinSpeed = 1.1f;

        [Tooltip("A freshly opened bay ignores slaps for this long, so the opening motion cannot close it again.")]
        public float SlapCooldown = 0.35f;

        [Header("Audio")]
        public AudioClip OpenClip;
        public AudioClip EjectClip;
        public AudioClip CloseClip;
        [Range(0f, 1f)]
        public float Volume = 1f;

        [Header("State (read-only)")]
        public bool IsOpen;
        /// <summary>
        /// True only while open and the lid is strictly between its end poses, so it is false once
        /// fully open and while closing.
        /// </summary>
        public bool IsOpening { get { return _lidT > 0f && _lidT < 1f && IsOpen; } }

        float _lidT;
        float _openTime = -1f;
        bool _ejected;
        float _lastCloseTime = -10f;

        Vector3 _closedEuler;
        /// <summary>
        /// Guards _closedEuler so the closed pose is read only once and a half-open angle is never
        /// taken as closed.
        /// </summary>
        bool _captured;

        void Awake()
        {
            if (Weapon == null) Weapon = GetComponent<FVRFireArm>();
            if (SlapPoint == null) SlapPoint = LidPivot;
            Capture();
        }

        void Update()
        {
            float dt = Time.deltaTime;

            // Opening is only checked while closed, and not within SlapCooldown of the last close.
            // Open() sets IsOpen, so the open branch first runs on the next frame.
            if (!IsOpen)
            {
                if (Time.time - _lastCloseTime > SlapCooldown && CanOpenNow()) Open();
            }
            else
            {
                // The step is the fraction of travel per frame. With OpenTime 0.2 s at 90 fps,
                // dt/OpenTime ≈ 0.056, so the lid is fully open after about 18 frames. A
                // non-positive time snaps it open in one frame.
                _lidT = Mathf.MoveTowards(_lidT, 1f, OpenTime > 0 ? dt / OpenTime : 999f);

                // This ejects once per opening. Open() clears _ejected, and _openTime stays -1
                // until the first Open().
                if (!_ejected && _openTime >= 0 && Time.time - _openTime >= EjectDelay)
                {
                    _ejected = true;
                    EjectCell();
                }

                // The cooldown runs from the moment of opening, not from when the lid finished
                // moving.
                if (Time.time - _openTime > SlapCooldown && HandSlapped())
                {
                    Close();
                }
            }

            // This runs after the open branch, so a lid closed this frame starts swinging back at
            // once.
            if (!IsOpen && _lidT > 0f)
            {
                _lidT = Mathf.MoveTowards(_lidT, 0f, CloseTime > 0 ? dt / CloseTime : 999f);
            }

            ApplyLidPose();
        }

        void ApplyLidPose()
        {
            if (LidPivot == null || !_captured) return;
            // SmoothStep eases both ends of the swing while _lidT itself moves linearly.
            float t = Mathf.SmoothStep(0f, 1f, _lidT);
            LidPivot.localEulerAngles = Vector3.Lerp(_closedEuler, OpenLocalEuler, t);
        }

        void Capture()
        {
            if (_captured || LidPivot == null) return;
            // The pivot's authored pose is taken as the closed end of the swing.
            _closedEuler = LidPivot.localEulerAngles;
            _captured = true;
        }

        // ---- public API ---------------------------------------------------------------

        public void Open()
        {
            // Capturing here too covers a pivot that was missing at Awake.
            Capture();
            if (IsOpen) return;
            IsOpen = true;
            _openTime = Time.time;
            _ejected = false;
            PlayAt(OpenClip, LidPivot != null ? LidPivot.position : transform.position);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            _lastCloseTime = Time.time;
            PlayAt(CloseClip, SlapPoint != null ? SlapPoint.position : transform.position);
            BuzzHands(0.5f);
        }

        /// <summary>Marks the bay closed without sound or haptics.</summary>
        public void ForceClose()
        {
            IsOpen = false;
        }

        // ---- interaction --------------------------------------------------------------

        bool CanOpenNow()
        {
            if (Weapon == null) return false;
            if (Weapon.m_hand == null) return false;           // bay only opens in the hand
            if (ReleaseLever == null) return false;

            // Any tracked hand counts, including the one holding the weapon, if it is within
            // ReleaseProximity of the lever with an input pressed.
            foreach (FVRViveHand hand in GM.CurrentMovementManager.Hands)
            {
                if (hand == null) continue;
                if (Vector3.Distance(hand.transform.position, ReleaseLever.position) > ReleaseProximity) continue;
                if (hand.Input.GripPressed || hand.Input.TriggerPressed || hand.Input.BYButtonPressed) return true;
            }
            return false;
        }

        /// <summary>A hand whose travel carries it through the cover, with speed, counts as a slap.</summary>
        bool HandSlapped()
        {
            if (SlapPoint == null) return false;

            foreach (FVRViveHand hand in GM.CurrentMovementManager.Hands)
            {
                if (hand == null) continue;
                Vector3 toCover = SlapPoint.position - hand.transform.position;
                float dist = toCover.magnitude;
                if (dist > SlapProximity) continue;

                Vector3 vel = hand.Input.VelLinearWorld;
                // The fallback axis avoids dividing by zero when the hand sits exactly on the slap
                // point.
                Vector3 dir = dist > 0.0001f ? toCover / dist : Vector3.forward;

                // Along-the-line speed is the real swing. Demand it so resting a hand on
                // the receiver does not slam the bay.
                float along = Vector3.Dot(vel, dir);
                if (along >= SlapMinSpeed) return true;

                // Inside the immediate swing, treat any brisk withdrawal-or-pass as a slap.
                if (dist < SlapProximity * 0.6f && vel.magnitude > SlapMinSpeed * 0.5f) return true;
            }
            return false;
        }

        // ---- ejection -----------------------------------------------------------------

        void EjectCell()
        {
            if (Weapon == null) return;
            if (Weapon.Magazine == null) return;

            // The cell is held in a local so the sound and push reach it whatever EjectMag leaves
            // in Weapon.Magazine.
            FVRFireArmMagazine cell = Weapon.Magazine;
            Weapon.EjectMag(false);

            if (cell == null) return;
            PlayAt(EjectClip, cell.transform.position);

            if (cell.RootRigidbody != null)
            {
                Vector3 worldVelocity = Weapon.transform.TransformDirection(EjectVelocity);
                cell.RootRigidbody.velocity = worldVelocity;
                // The spin axis is random. Its magnitude is at most EjectSpin radians per second,
                // since insideUnitSphere has length ≤ 1.
                cell.RootRigidbody.angularVelocity = Random.insideUnitSphere * EjectSpin;
            }
        }

        // ---- feedback ------------------------------------------------------------------

        void BuzzHands(float strength)
        {
            if (Weapon == null || Weapon.m_hand == null) return;
            Weapon.m_hand.Buzz(Weapon.m_hand.Buzzer.Buzz_BeginInteraction);
        }

        void PlayAt(AudioClip clip, Vector3 pos)
        {
            if (clip == null) return;

            AudioEvent ev = new AudioEvent();
            ev.Clips.Add(clip);
            ev.VolumeRange = new Vector2(Volume, Volume);
            // A ±3% pitch spread keeps repeated lid sounds from being identical.
            ev.PitchRange = new Vector2(0.97f, 1.03f);
            SM.PlayGenericSound(ev, pos);
        }
    }
}
