/*
 * Exercises the charge rifle: a trigger hold builds charge, shows a thin ticking beam, then fires
 * one burst that costs a round, and a lid lets a second hand eject the cell. The constructor
 * builds one complete held rifle, a player body and a target, and every test drives it only
 * through the hand's trigger and grip input. Time advances in steps. The assertions read damage
 * records, played clips, haptic buzzes, barrel transforms, heat shader properties and display
 * pixels. The two display tests build their own unparented screen.
 */
using System.Collections.Generic;
using System.Linq;
using Dravirix;
using FistVR;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ChargeRifleTests : World
    {
        /// <summary>
        /// Damageable that keeps every Damage it receives, in order, so tests can check exact
        /// values and counts.
        /// </summary>
        public class Target : MonoBehaviour, IFVRDamageable
        {
            public List<Damage> Hits = new List<Damage>();
            public void Damage(Damage dam) { Hits.Add(dam); }
        }

        readonly FVRFireArm weapon;
        readonly ChargeRifleSystem rifle;
        readonly ChargeRifleBatteryLid lid;
        readonly ChargeRifleDisplay display;
        readonly Transform muzzle, tilt, spin, lever;
        readonly Renderer heat;
        /// <summary>
        /// The firing hand sits 0.3 m along x, away from the lever, so on its own it never counts
        /// as reaching for the lid.
        /// </summary>
        readonly FVRViveHand hand = Hand("RightHand", new Vector3(0.3f, 0f, 0f));
        readonly FVRPlayerBody body;
        readonly Target target;
        /// <summary>
        /// Clips are kept as fields so that Played and SM.Sounds can be matched against these exact
        /// instances.
        /// </summary>
        readonly AudioClip click = Clip("Click"), trigger = Clip("Trigger"), chargeDown = Clip("ChargeDown"), draw = Clip("Draw");
        readonly AudioClip[] tiers = { Clip("Tier1"), Clip("Tier2"), Clip("Tier3") };
        /// <summary>
        /// Counts the scene's ShotFiredEvent, which the burst test expects to fire once per burst.
        /// </summary>
        int shots;

        // The rifle as its prefab has it, held, with five rounds in its cell, aimed down +Z at a target 4.5 m out.
        public ChargeRifleTests()
        {
            GameObject go = new GameObject("ChargeRifle");
            // The rifle stays inactive until every part, clip and reference is assigned, so its
            // components wake with a complete setup.
            go.SetActive(false);
            weapon = go.AddComponent<FVRFireArm>();
            // The muzzle is 0.5 m forward, and the thin beam is expected to start exactly here.
            weapon.MuzzlePos = muzzle = Child("Muzzle", go.transform, new Vector3(0f, 0f, 0.5f));
            weapon.Magazine = Child("Cell", go.transform, new Vector3(0f, -0.05f, 0f)).gameObject.AddComponent<FVRFireArmMagazine>();
            weapon.Magazine.m_capacity = 10;
            // Five of ten rounds loaded; a burst takes one, which leaves the 4 the burst test
            // checks.
            weapon.Magazine.m_numRounds = 5;
            weapon.Magazine.RootRigidbody = weapon.Magazine.gameObject.AddComponent<Rigidbody>();
            tilt = Child("BarrelRotate", go.transform, Vector3.zero);
            // Rest tilt of 10° about z; the barrel test expects the charge to add up to 90° on top
            // of this and then settle back to 10°.
            tilt.localEulerAngles = new Vector3(0f, 0f, 10f);
            spin = Child("Barrel", go.transform, Vector3.zero);
            heat = Child("BarrelHeat", go.transform, Vector3.zero).gameObject.AddComponent<MeshRenderer>();
            display = Display(go.transform);
            lid = go.AddComponent<ChargeRifleBatteryLid>();
            lid.LidPivot = Child("LidPivot", go.transform, new Vector3(0f, 0.05f, 0f));
            lever = lid.ReleaseLever = Child("Lever", go.transform, new Vector3(0f, -0.05f, 0.1f));
            lid.OpenClip = Clip("Open");
            lid.EjectClip = Clip("Eject");
            lid.CloseClip = Clip("Close");
            rifle = go.AddComponent<ChargeRifleSystem>();
            rifle.TiltPart = tilt;
            rifle.SpinPart = spin;
            rifle.HeatRenderers = new[] { heat };
            rifle.Display = display;
            rifle.BatteryLid = lid;
            rifle.ChargeClickClip = click;
            rifle.ChargeLevelClips = tiers;
            rifle.ChargeDownClip = chargeDown;
            rifle.TriggerClips = new[] { trigger };
            rifle.DrawClip = draw;
            rifle.ChargeLoopClip = Clip("Hum");
            rifle.SpinLoopClip = Clip("Spin");
            go.SetActive(true);
            // The gun counts as held only from here; tests clear m_hand to simulate letting go.
            weapon.m_hand = hand;
            GM.CurrentMovementManager.Hands = new[] { hand };

            body = new GameObject("PlayerBody").AddComponent<FVRPlayerBody>();
            // IFF 7 is expected as Source_IFF on the burst's damage.
            body.PlayerIFF = 7;
            GM.CurrentPlayerBody = body;
            // The target carries no PMat, yet the burst test expects a Metal decal, which matches
            // this default.
            PM.DefaultMatDef = new MatDef { BulletHoleType = BulletHoleDecalType.Metal };
            GM.CurrentSceneSettings.ShotFiredEvent += f => shots++;
            // A unit box centred at z = 5, so its near face and every expected hit point sit at z
            // = 4.5.
            target = Box<Target>("Target", new Vector3(0f, 0f, 5f), null);
        }

        /// <summary>
        /// Adds a default BoxCollider under the parent, or at the root when parent is null, then
        /// the requested component; beam tests rely on these colliders to block rays.
        /// </summary>
        static T Box<T>(string name, Vector3 position, Transform parent) where T : Component
        {
            Transform t = Child(name, parent, position);
            t.gameObject.AddComponent<BoxCollider>();
            return t.gameObject.AddComponent<T>();
        }

        /// <summary>
        /// The screen is built inactive so that ScreenRenderer and its unlit material exist before
        /// the display component enables and draws.
        /// </summary>
        static ChargeRifleDisplay Display(Transform parent)
        {
            GameObject screen = Child("Display", parent, Vector3.zero).gameObject;
            screen.SetActive(false);
            ChargeRifleDisplay d = screen.AddComponent<ChargeRifleDisplay>();
            d.ScreenRenderer = screen.AddComponent<MeshRenderer>();
            d.ScreenRenderer.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
            screen.SetActive(true);
            return d;
        }

        static Color32 Pixel(ChargeRifleDisplay d, int x, int y)
        {
            // Pixels are stored row by row, so (x, y) maps to index y * TexWidth + x.
            return ((Texture2D)d.ScreenRenderer.sharedMaterial.mainTexture).GetPixels32()[y * d.TexWidth + x];
        }

        static int Count(ChargeRifleDisplay d, Color c)
        {
            // Converting to Color32 rounds to bytes, so comparing with the pixel data is exact.
            Color32 c32 = c;
            return ((Texture2D)d.ScreenRenderer.sharedMaterial.mainTexture).GetPixels32().Count(p => p.Equals(c32));
        }

        /// <summary>
        /// Transform.Find with a plain name searches only direct children, so these parts must hang
        /// directly off the rifle.
        /// </summary>
        T Part<T>(string name) where T : Component { return rifle.transform.Find(name).GetComponent<T>(); }

        void Pull(float trigger) { hand.Input.TriggerFloat = trigger; }

        /// <summary>
        /// Reads the value set on the heat renderer's own property block rather than on its
        /// material.
        /// </summary>
        float Property(string name)
        {
            MaterialPropertyBlock pb = new MaterialPropertyBlock();
            heat.GetPropertyBlock(pb);
            return pb.GetFloat(name);
        }

        [Fact]
        public void HoldingTheTriggerChargesThenFiresABurstAtTheNearestTarget()
        {
            // Full trigger; after 0.5 s the rifle is still charging, and one more 0.4 s brings it
            // to the burst.
            Pull(1f);
            StepFor(0.5f);
            Assert.True(rifle.IsCharging);
            Assert.Equal(1, Played(click));
            // The trigger clip at 0.85 volume marks the start of a charge; the dry click uses full
            // volume instead.
            Assert.Contains(SM.Sounds, s => s.Event.Clips.Contains(trigger) && s.Event.VolumeRange.x == 0.85f);
            AudioSource hum = Part<AudioSource>("ChargeHum");
            Assert.True(hum.isPlaying);
            // The hum's pitch has already risen above its minimum after half a second.
            Assert.True(hum.pitch > rifle.ChargeLoopPitchMin);
            StepFor(0.4f);

            // Exactly one hit carries the burst's 900 kinetic; the smaller thin-beam ticks are
            // filtered out by this value.
            Damage burst = target.Hits.Single(d => d.Dam_TotalKinetic == 900f);
            Assert.Equal((220f, 90f, 810f, 220f), (burst.Dam_Thermal, burst.Dam_Blunt, burst.Dam_Piercing, burst.Dam_TotalEnergetic));
            Assert.Equal((Damage.DamageClass.Projectile, 0.02f, 7), (burst.Class, burst.damageSize, burst.Source_IFF));
            // Hit point on the box's near face, normal facing back at the gun, strike direction
            // along +Z.
            Assert.Equal((new Vector3(0f, 0f, 4.5f), Vector3.back, Vector3.forward), (burst.point, burst.hitNormal, burst.strikeDir));
            Assert.Contains(FXM.Decals, d => d.Type == BulletHoleDecalType.Metal && d.Scale == 0.02f);
            // One round used, one recoil and one ShotFiredEvent for the whole burst.
            Assert.Equal((4, 1, 1), (weapon.Magazine.m_numRounds, weapon.Recoils, shots));
            Assert.Contains(hand.Buzzer.Buzz_GunShot, hand.Buzzes);
            Assert.Equal(new[] { 2f }, body.VisibleEvents);
            // Only the first two charge-tier clips have played by the time of firing.
            Assert.Equal((1, 1, 0), (Played(tiers[0]), Played(tiers[1]), Played(tiers[2])));
            LineRenderer beam = Part<LineRenderer>("ChargeRifleBurstBeam");
            Assert.True(beam.enabled);
            // The burst beam shows briefly and is hidden again within 0.2 s.
            StepFor(0.2f);
            Assert.False(beam.enabled);
        }

        [Fact]
        public void WithoutAutoRepeatTheNextChargeWaitsForTheTriggerToFall()
        {
            // With auto-repeat off, a held trigger fires once and must fall far enough before
            // another charge can start.
            rifle.AutoRepeatWhileHeld = false;
            Pull(1f);
            StepFor(2f);
            Assert.Equal(1, weapon.Recoils);
            // Dropping to 0.4 is not low enough to re-arm, so the next full pull does nothing.
            Pull(0.4f);
            StepFor(0.1f);
            Pull(1f);
            StepFor(1f);
            Assert.Equal(1, weapon.Recoils);
            // At 0.1 the trigger counts as released, and one step is enough to re-arm.
            Pull(0.1f);
            Step();
            Pull(1f);
            StepFor(1f);
            Assert.Equal(2, weapon.Recoils);
        }

        [Fact]
        public void BeamSkipsTheGunAndThePlayerAndDamagesTheBodyOfTheNearestCollider()
        {
            // Colliders at 1 m under the rifle and at 2 m under the player body lie in the beam's
            // path and must be passed over.
            Box<MeshFilter>("OwnPart", new Vector3(0f, 0f, 1f), rifle.transform);
            Box<MeshFilter>("Chest", new Vector3(0f, 0f, 2f), body.transform);
            GameObject crate = new GameObject("Crate");
            // The crate's Rigidbody and Target sit on the parent, while the collider that gets hit
            // is its child Lid at 3 m.
            crate.AddComponent<Rigidbody>();
            Target crateTarget = crate.AddComponent<Target>();
            Box<MeshFilter>("Lid", new Vector3(0f, 0f, 3f), crate.transform);
            Pull(1f);
            StepFor(0.9f);
            Assert.Contains(crateTarget.Hits, d => d.Dam_TotalKinetic == 900f);
            Assert.DoesNotContain(target.Hits, d => d.Dam_TotalKinetic == 900f);
            // No decal is expected for this hit.
            Assert.Empty(FXM.Decals);
        }

        [Fact]
        public void WhileChargingAThinBeamShowsAndTicksDamageScaledByTheCharge()
        {
            // Decals are turned off so that the empty decal list checks only this setting's effect
            // on tick hits.
            GM.Options.SimulationOptions.HitDecalMode2 = SimulationOptions.HitDecals.None;
            Pull(1f);
            StepFor(0.35f);
            LineRenderer thin = Part<LineRenderer>("ChargeRifleThinBeam");
            Assert.True(thin.enabled);
            Assert.Equal((muzzle.position, new Vector3(0f, 0f, 4.5f)), (thin.GetPosition(0), thin.GetPosition(1)));
            // Over 0.35 s the thin beam deals three or four tick hits.
            Assert.InRange(target.Hits.Count, 3, 4);
            for (int i = 0; i < target.Hits.Count; i++)
            {
                Damage d = target.Hits[i];
                // Each tick has 9.9 to 22 kinetic, thermal exactly half of it, and each tick is
                // stronger than the one before, since it scales with the rising charge.
                Assert.InRange(d.Dam_TotalKinetic, 9.9f, 22f);
                Assert.Equal(d.Dam_TotalKinetic * 0.5f, d.Dam_Thermal, 4);
                if (i > 0) { Assert.True(d.Dam_TotalKinetic > target.Hits[i - 1].Dam_TotalKinetic); }
            }
            Assert.Empty(FXM.Decals);
        }

        [Fact]
        public void ReleasingEarlyDrainsWithTheChargeDownClipAndPickingUpPlaysTheDrawSound()
        {
            Pull(1f);
            // Three steps of charge are too short: releasing then plays no charge-down clip.
            Step(3);
            Pull(0f);
            Step();
            Assert.Equal(0, Played(chargeDown));
            Pull(1f);
            // After 0.4 s of charging, letting go plays the charge-down clip once.
            StepFor(0.4f);
            Pull(0f);
            Step();
            Assert.Equal(1, Played(chargeDown));
            float charge = rifle.Charge;
            StepFor(0.1f);
            // The charge falls by 0.2 in 0.1 s, that is two units per second.
            Assert.Equal(charge - 0.2f, rifle.Charge, 2);
            // The draw clip has already played once, because the gun was held from the start.
            Assert.Equal(1, Played(draw));
            // One step without a hand and then three steps held again play the draw clip a second
            // time.
            weapon.m_hand = null;
            Step();
            weapon.m_hand = hand;
            Step(3);
            Assert.Equal(2, Played(draw));
        }

        [Fact]
        public void LettingGoOfTheGunEndsTheChargeSilentlyAndDrainsItOverTheDecayTime()
        {
            Pull(1f);
            StepFor(0.4f);
            // Letting go stops the charge without the charge-down clip, but it drains at the same
            // rate as an early release.
            weapon.m_hand = null;
            Step();
            Assert.False(rifle.IsCharging);
            float charge = rifle.Charge;
            StepFor(0.1f);
            Assert.Equal(charge - 0.2f, rifle.Charge, 2);
            Assert.Equal(0, Played(chargeDown));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnEmptyCellOrAnOpenLidBlocksChargingWithADryClick(bool empty)
        {
            // Either no rounds, or the lid opened with a 10 s eject delay so that the cell stays
            // in place throughout the test.
            if (empty) { weapon.Magazine.m_numRounds = 0; }
            else { lid.EjectDelay = 10f; lid.Open(); }
            Pull(1f);
            StepFor(0.4f);
            Assert.False(rifle.IsCharging);
            Assert.Equal(0f, rifle.Charge);
            // Both cases give the full-volume trigger click, but only the empty cell also shows
            // the reload colour on the display.
            Assert.Contains(SM.Sounds, s => s.Event.Clips.Contains(trigger) && s.Event.VolumeRange.x == 1f);
            Assert.Equal(empty, Count(display, display.ReloadColor) > 0);
        }

        [Fact]
        public void BarrelTiltsAndSpinsWithTheChargeThenSettlesHome()
        {
            Pull(1f);
            StepFor(0.8f);
            // Tilt follows the charge linearly: 10° at rest plus 90° at full charge, so a charge
            // of 0.5 gives 55°.
            Assert.Equal(10f + 90f * rifle.Charge, tilt.localEulerAngles.z, 0);
            Assert.True(Property("_EmissionWeight") > 0.5f);
            Assert.Equal(1f, Property("_Emission"));
            Assert.True(Part<AudioSource>("BarrelSpin").isPlaying);
            StepFor(0.1f);
            Pull(0f);
            // After release the barrel is still spinning down 0.8 s later, so one more step still
            // changes its angle.
            StepFor(0.8f);
            float before = spin.localEulerAngles.z;
            Step();
            Assert.NotEqual(before, spin.localEulerAngles.z);
            // Two more seconds bring spin and tilt home, turn the emission to 0 and stop both
            // loops.
            StepFor(2f);
            Assert.True(Quaternion.Angle(spin.localRotation, Quaternion.identity) < 0.5f);
            Assert.Equal(10f, tilt.localEulerAngles.z, 1);
            Assert.Equal(0f, Property("_Emission"));
            Assert.False(Part<AudioSource>("BarrelSpin").isPlaying);
            Assert.False(Part<AudioSource>("ChargeHum").isPlaying);
        }

        [Fact]
        public void DisablingStopsTheLoopsAndHidesTheBeam()
        {
            Pull(1f);
            StepFor(0.5f);
            // Disabling mid-charge must stop the hum and spin loops and hide the thin beam at
            // once, without waiting for a step.
            rifle.enabled = false;
            Assert.False(Part<AudioSource>("ChargeHum").isPlaying);
            Assert.False(Part<AudioSource>("BarrelSpin").isPlaying);
            Assert.False(Part<LineRenderer>("ChargeRifleThinBeam").enabled);
        }

        [Fact]
        public void HandAtTheLeverOpensTheLidEjectsTheCellAndASlapClosesIt()
        {
            // A second hand placed exactly at the release lever.
            FVRViveHand other = Hand("LeftHand", lever.position);
            GM.CurrentMovementManager.Hands = new[] { hand, other };
            FVRFireArmMagazine cell = weapon.Magazine;
            // Gripping at the lever while the rifle is held opens the lid within one step.
            other.Input.GripPressed = true;
            Step();
            Assert.True(lid.IsOpen);
            Assert.Equal(1, Played(lid.OpenClip));
            other.Input.GripPressed = false;
            // Moving the hand 0.1 m above the lid pivot at 2 m/s downward sets up the slap that
            // closes the lid later.
            other.transform.position = lid.LidPivot.position + new Vector3(0f, 0.1f, 0f);
            other.Input.VelLinearWorld = new Vector3(0f, -2f, 0f);
            // After 0.25 s the cell has been ejected: the magazine reference is cleared and the
            // cell moves at EjectVelocity turned into world space.
            StepFor(0.25f);
            Assert.True(lid.IsOpen);
            Assert.Null(weapon.Magazine);
            Assert.Equal(weapon.transform.TransformDirection(lid.EjectVelocity), cell.RootRigidbody.velocity);
            float spin = cell.RootRigidbody.angularVelocity.magnitude;
            // The eject spin is nonzero and never more than EjectSpin.
            Assert.True(spin > 0f && spin <= lid.EjectSpin);
            Assert.Equal(1, Played(lid.EjectClip));
            Assert.True(Quaternion.Angle(lid.LidPivot.localRotation, Quaternion.Euler(lid.OpenLocalEuler)) < 0.5f);
            // With the cell gone, the downward slap closes the lid, plays the close clip and
            // buzzes the holding hand.
            StepFor(0.2f);
            Assert.False(lid.IsOpen);
            Assert.Equal(1, Played(lid.CloseClip));
            Assert.Contains(hand.Buzzer.Buzz_BeginInteraction, hand.Buzzes);
            StepFor(0.1f);
            Assert.True(Quaternion.Angle(lid.LidPivot.localRotation, Quaternion.identity) < 0.5f);
            // ForceClose shuts the lid at once without playing the close clip again, so the count
            // stays 1.
            lid.Open();
            lid.ForceClose();
            Assert.False(lid.IsOpen);
            Assert.Equal(1, Played(lid.CloseClip));
        }

        [Theory]
        [InlineData(false, 0f, true)]
        [InlineData(true, 0.2f, true)]
        [InlineData(true, 0f, false)]
        public void LidStaysShutUnheldOrForAHandAwayFromTheLeverOrPressingNothing(bool held, float away, bool grip)
        {
            // Each row blocks one condition: the gun not held, the hand 0.2 m below the lever, or
            // the grip not pressed.
            FVRViveHand other = Hand("LeftHand", lever.position + Vector3.down * away);
            GM.CurrentMovementManager.Hands = new[] { hand, other };
            other.Input.GripPressed = grip;
            if (!held) { weapon.m_hand = null; }
            Step();
            Assert.False(lid.IsOpen);
        }

        [Fact]
        public void SetChargeLightsCellsRoundingUpAndAllInTheFullColourAtFullCharge()
        {
            // A display with no parent, used on its own.
            ChargeRifleDisplay d = Display(null);
            // Five cells: 0.41 × 5 = 2.05, rounded up to 3 lit cells; cells are 12 px apart,
            // sampled at x = 7, 19, 31, 43, 55, row 10.
            d.SetCharge(0.41f);
            for (int s = 0; s < 5; s++)
            {
                Assert.Equal((Color32)(s < 3 ? d.OnCellColor : d.OffCellColor), Pixel(d, 7 + s * 12, 10));
            }
            d.SetCharge(1f);
            // At full charge every cell pixel takes the full colour: 5 cells of 11 × 16 px, so 880
            // pixels.
            Assert.Equal(5 * 11 * 16, Count(d, d.FullCellColor));
        }

        [Fact]
        public void ShowReloadBlinksTheLabelAndClearBlanksTheGauge()
        {
            ChargeRifleDisplay d = Display(null);
            d.SetCharge(0.5f);
            StepFor(0.4f);
            // The first ShowReload draws the label, with a pixel at (14, 12) in the reload colour,
            // and no off-cell pixels remain.
            d.ShowReload();
            Assert.Equal((Color32)d.ReloadColor, Pixel(d, 14, 12));
            Assert.Equal(0, Count(d, d.OffCellColor));
            StepFor(0.3f);
            // After 0.3 s more, the blink phase has turned, and the same call draws no reload
            // pixels.
            d.ShowReload();
            Assert.Equal(0, Count(d, d.ReloadColor));
            d.SetCharge(0.5f);
            // Clear puts all 880 cell pixels back to the off colour, even after a charge was set.
            d.Clear();
            Assert.Equal(0, Count(d, d.OnCellColor));
            Assert.Equal(5 * 11 * 16, Count(d, d.OffCellColor));
        }
    }
}
