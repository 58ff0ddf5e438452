/*
 * Drives the speedloader through scripted frames and checks the results. Helpers build a loader
 * laid out like its prefab and a gun with a loading port, then move the hand along a fixed
 * approach axis and step the engine. Each test then asserts one behaviour: docking, feeding,
 * release, turning, caliber refits, spawn-lock copies or flag save and restore. Loader and Gun
 * store the clip, gun and port in fields that HandAt, Dock and Offer read, so a test must build
 * the gun and loader before it moves the hand. Dock records in dockedAt the travel at which the
 * loader first locked, and push tests measure their travel from that point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dravirix;
using FistVR;
using UnityEngine;
using Xunit;
using LoadedRound = FistVR.FVRFireArmClip.FVRLoadedRound;

namespace Tests
{
    public class SpeedloaderTests : World
    {
        const FireArmRoundType Gauge12 = FireArmRoundType.a12gaShotgun;
        const FireArmRoundType Magnum = FireArmRoundType.a357Magnum;
        /// <summary>
        /// Approach direction, halfway between up and forward and 45 degrees from each. Every
        /// docking test brings the loader in along it toward the port.
        /// </summary>
        static readonly Vector3 Axis = new Vector3(0f, 1f, 1f).normalized;

        /// <summary>
        /// Bounds of a 12 gauge shell. Its 0.0625 length matches the display-shell spacing that
        /// Loader uses.
        /// </summary>
        readonly Mesh shell = RoundMesh(0.0225f, 0.0625f);
        readonly Mesh magnumMesh = RoundMesh(0.0095f, 0.04f);
        readonly FVRViveHand hand = Hand("RightHand", new Vector3(0f, -1f, -1f));
        readonly FVRViveHand other = Hand("LeftHand", new Vector3(1f, 0f, 0f));
        UniversalSpeedloaderClip clip;
        FVRFireArm gun;
        Transform port;
        /// <summary>
        /// Travel at which Dock first saw the loader lock. Push and release tests offset their
        /// travel from it.
        /// </summary>
        float dockedAt;

        public SpeedloaderTests()
        {
            // The hands are linked as each other's OtherHand. The free hand holds offered rounds
            // and can grip the plunger.
            hand.OtherHand = other;
            other.OtherHand = hand;
            // Registers 12 gauge buckshot with the shell mesh and a wrapper, so ammo-manager
            // lookups for the loader's own caliber resolve in every test.
            AM.RegisterRound(Gauge12, FireArmRoundClass.Buckshot, shell, new Material((Shader)null), new FVRObject { RoundType = Gauge12 });
        }

        static Mesh RoundMesh(float diameter, float length)
        {
            // Only the bounds are set: x and y carry the diameter, and z carries the length.
            return new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(diameter, diameter, length)) };
        }

        // The loader as its prefab has it: nose at +0.15, four display shells from +0.12 back, 12 gauge.
        UniversalSpeedloaderClip Loader(int rounds, bool held = true, bool active = true)
        {
            // The object stays inactive while it is set up, so the components' Awake runs at
            // SetActive with the fields below already in place. Passing active: false lets a test
            // edit the rounds first.
            GameObject go = new GameObject("UniversalSpeedloader");
            go.SetActive(false);
            UniversalSpeedloaderClip c = go.AddComponent<UniversalSpeedloaderClip>();
            go.AddComponent<NewSpeedloaderSystem>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.04f, 0.3f);
            Child("Handle", go.transform, new Vector3(0f, 0f, -0.12f));
            Child("Point_End", go.transform, new Vector3(0f, 0f, 0.15f));
            Child("Point_Base", go.transform, new Vector3(0f, 0f, -0.1f));
            Child("Tube", go.transform, new Vector3(0f, 0f, 0.03f));
            c.RoundEjectionPos = Child("EjectPos", go.transform, new Vector3(0f, 0f, 0.14f));
            c.m_capacity = 4;
            c.RoundType = Gauge12;
            c.DisplayBullets = new GameObject[4];
            c.DisplayMeshFilters = new MeshFilter[4];
            c.DisplayRenderers = new Renderer[4];
            for (int i = 0; i < 4; i++)
            {
                // Display shells sit at z 0.12, 0.0575, -0.005 and -0.0675, one shell length
                // apart, from the nose end back.
                GameObject b = Child("Bullet", go.transform, new Vector3(0f, 0f, 0.12f - i * 0.0625f)).gameObject;
                c.DisplayBullets[i] = b;
                c.DisplayMeshFilters[i] = b.AddComponent<MeshFilter>();
                c.DisplayRenderers[i] = b.AddComponent<MeshRenderer>();
            }
            c.LoadedRounds = new LoadedRound[4];
            for (int i = 0; i < rounds; i++) { c.AddRound(FireArmRoundClass.Buckshot, false, true); }
            // A held loader is linked to the hand both ways, through m_hand and through
            // CurrentInteractable.
            if (held) { c.m_hand = hand; hand.CurrentInteractable = c; }
            go.SetActive(active);
            return c;
        }

        // A gun along +Z with its muzzle ahead, an integrated tube and its loading port under the receiver.
        T Gun<T>(FireArmRoundType type = Gauge12, int magRounds = 0) where T : FVRFireArm
        {
            // The gun also stays inactive until it is fully set up, for the same reason as in
            // Loader.
            GameObject go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            T g = go.AddComponent<T>();
            g.RoundType = type;
            g.MuzzlePos = Child("Muzzle", go.transform, new Vector3(0f, 0f, 0.6f));
            // The integrated tube holds 6, so magRounds 6 gives the full-magazine case.
            g.Magazine = Child("Tube", go.transform, new Vector3(0f, -0.03f, 0.3f)).gameObject.AddComponent<FVRFireArmMagazine>();
            g.Magazine.IsIntegrated = true;
            g.Magazine.m_capacity = 6;
            g.Magazine.m_numRounds = magRounds;
            // The port is kept for HandAt and the gizmo test. A shotgun takes it as its reload
            // trigger well and a lever action as its loading gate, so the same spot is the docking
            // target for both.
            port = Child("Port", go.transform, new Vector3(0f, -0.05f, 0.1f));
            port.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.03f, 0.08f);
            if (g is TubeFedShotgun shotgun) { shotgun.ReloadTriggerWell = port.gameObject.AddComponent<FVRFireArmReloadTriggerWell>(); }
            if (g is LeverActionFirearm lever) { lever.LoadingGate = port; }
            go.SetActive(true);
            gun = g;
            return g;
        }

        // The hand puts the loader's nose `travel` along the axis from the port; the held loader follows the hand,
        // or sits at its pivot-lock pose, as the game does. Then a frame runs.
        void HandAt(float travel, Vector3 offset = default)
        {
            // The loader's nose is 0.15 ahead of its origin, so placing the hand 0.15 back along
            // Axis puts the nose exactly travel along the axis from the port. Travel 0 touches the
            // port, and -0.2 stops 0.2 short of it. The offset moves the hand off the axis.
            hand.transform.position = port.position - Axis * 0.15f + Axis * travel + offset;
            // While the loader is locked it is placed at the lock pose, so later HandAt calls move
            // only the hand. The gap between the hand and the locked loader then grows or shrinks
            // with travel.
            clip.transform.position = clip.IsPivotLocked ? clip.PivotLockPos : hand.transform.position;
            clip.transform.rotation = clip.IsPivotLocked ? clip.PivotLockRot : Quaternion.LookRotation(Axis);
            Step();
        }

        bool Dock()
        {
            // Sweeps the nose from 0.2 to 0.05 short of the port in 0.01 steps, one frame each,
            // and stops at the first frame that locks. False means no step in that window locked.
            for (dockedAt = -0.2f; dockedAt <= -0.05f; dockedAt += 0.01f)
            {
                HandAt(dockedAt);
                if (clip.IsPivotLocked) { return true; }
            }
            return false;
        }

        FVRFireArmRound Offer(FireArmRoundType type, FireArmRoundClass roundClass, float distance = 0.05f, bool spent = false)
        {
            // The round appears distance above Point_End, the loader's nose, and is put in the
            // free hand, which is how the tests offer it to the loader.
            FVRFireArmRound round = new GameObject("Round").AddComponent<FVRFireArmRound>();
            round.RoundType = type;
            round.RoundClass = roundClass;
            round.IsSpent = spent;
            round.transform.position = clip.transform.Find("Point_End").position + Vector3.up * distance;
            other.CurrentInteractable = round;
            return round;
        }

        [Fact]
        public void HeldLoaderSnapsOntoTheShotgunPort()
        {
            Gun<TubeFedShotgun>();
            clip = Loader(3);
            Assert.True(Dock());
            // The lock pose points the loader along Axis within half a degree. Its nose, local z
            // 0.15 under that pose, lands within a millimetre of the port.
            Assert.True(Vector3.Angle(clip.PivotLockRot * Vector3.forward, Axis) < 0.5f);
            Assert.True(Vector3.Distance(clip.PivotLockPos + clip.PivotLockRot * new Vector3(0f, 0f, 0.15f), port.position) < 0.001f);
            // While docked the loader sits on the NoCol layer. The release tests check that it
            // returns to layer 0.
            Assert.Equal(LayerMask.NameToLayer("NoCol"), clip.gameObject.layer);
            Assert.Contains(SM.Sounds, s => s.Event == clip.AffixClip);
        }

        [Fact]
        public void LeverActionGateTakesTheLoaderWithTheGunsOwnMagazineInSound()
        {
            // The lever action's own MagazineIn set is expected to play instead of the loader's
            // AffixClip.
            LeverActionFirearm lever = Gun<LeverActionFirearm>();
            lever.AudioClipSet = new FVRFirearmAudioSet();
            lever.AudioClipSet.MagazineIn.Clips.Add(Clip("LeverIn"));
            clip = Loader(2);
            Assert.True(Dock());
            Assert.Contains(SM.Sounds, s => s.Event == lever.AudioClipSet.MagazineIn);
            Assert.DoesNotContain(SM.Sounds, s => s.Event == clip.AffixClip);
        }

        [Theory]
        [InlineData("caliber")]
        [InlineData("full")]
        [InlineData("empty")]
        [InlineData("cone")]
        public void NoSnapForAnotherCaliberAFullMagazineAnEmptyLoaderOrOutsideTheCone(string why)
        {
            // Each case spoils one docking condition: a 20 gauge gun, a tube already at its
            // capacity of 6, a loader with no rounds, or a cone narrower than the 45 degrees
            // between Axis and the gun's +Z.
            Gun<TubeFedShotgun>(why == "caliber" ? FireArmRoundType.a20gaShotgun : Gauge12, why == "full" ? 6 : 0);
            clip = Loader(why == "empty" ? 0 : 3);
            if (why == "cone") { clip.GetComponent<NewSpeedloaderSystem>().AttachConeAngle = 30f; }
            Assert.False(Dock());
        }

        [Fact]
        public void PushingAlongTheAxisFeedsOneRoundPerPushTravel()
        {
            Gun<TubeFedShotgun>();
            clip = Loader(3);
            AudioClip insert = Clip("Insert");
            clip.LoadFromClipToMag.Clips.Add(insert);
            Dock();
            // A push of 0.02 past the docking travel feeds nothing. At 0.035 one round is fed and
            // the insert clip plays once, and 0.03 further feeds a second round.
            HandAt(dockedAt + 0.02f);
            Assert.Equal(3, clip.m_numRounds);
            HandAt(dockedAt + 0.035f);
            Assert.Equal((2, 1), (clip.m_numRounds, gun.Magazine.m_numRounds));
            Assert.Equal(1, Played(insert));
            HandAt(dockedAt + 0.065f);
            Assert.Equal((1, 2), (clip.m_numRounds, gun.Magazine.m_numRounds));
        }

        [Fact]
        public void FeedingReArmsBelowTheThresholdAndStopsAtAFullMagazine()
        {
            // The tube starts at 4 of 6, so two feeds fill it: push, pull back to the docking
            // travel to re-arm, then push again. A longer push afterwards leaves the last round in
            // the loader because the tube is full.
            Gun<TubeFedShotgun>(magRounds: 4);
            clip = Loader(3);
            Dock();
            HandAt(dockedAt + 0.035f);
            HandAt(dockedAt);
            HandAt(dockedAt + 0.035f);
            Assert.Equal(6, gun.Magazine.m_numRounds);
            HandAt(dockedAt + 0.1f);
            Assert.Equal(1, clip.m_numRounds);
        }

        [Fact]
        public void FreeHandGrippingThePlungerPushesToo()
        {
            Gun<TubeFedShotgun>();
            clip = Loader(3);
            Dock();
            other.Input.IsGrabbing = true;
            // The free hand grips at the Handle's loader-space position, z -0.12. The holding hand
            // stays at dockedAt while only the free hand moves 0.035 along Axis, and that alone
            // feeds one round.
            other.transform.position = clip.transform.TransformPoint(new Vector3(0f, 0f, -0.12f));
            HandAt(dockedAt);
            other.transform.position += Axis * 0.035f;
            HandAt(dockedAt);
            Assert.Equal((2, 1), (clip.m_numRounds, gun.Magazine.m_numRounds));
        }

        [Theory]
        [InlineData(-0.15f, 0f)]
        [InlineData(0f, 0.15f)]
        public void PullingBackOrSidewaysPastDetachDistanceReleasesThePort(float along, float sideways)
        {
            Gun<TubeFedShotgun>();
            clip = Loader(3);
            AudioClip removed = Clip("Out");
            clip.RemoveClip.Clips.Add(removed);
            Dock();
            HandAt(dockedAt + along, Vector3.right * sideways);
            Assert.False(clip.IsPivotLocked);
            // Release restores layer 0 and plays RemoveClip exactly once.
            Assert.Equal(0, clip.gameObject.layer);
            Assert.Equal(1, Played(removed));
            // Moving 0.4 short and straight back does not dock again. In the next test, seventy
            // frames at the port first and then moving away does allow a re-dock.
            HandAt(-0.4f);
            HandAt(dockedAt);
            Assert.False(clip.IsPivotLocked);
        }

        [Fact]
        public void LettingGoReleasesThePortSilentlyAndItRearmsOnlyAfterMovingAway()
        {
            Gun<TubeFedShotgun>();
            clip = Loader(3);
            AudioClip removed = Clip("Out");
            clip.RemoveClip.Clips.Add(removed);
            Dock();
            // Clearing m_hand releases the port on the next frame, restoring layer 0 without the
            // RemoveClip sound.
            clip.m_hand = null;
            Step();
            Assert.False(clip.IsPivotLocked);
            Assert.Equal(0, clip.gameObject.layer);
            Assert.Equal(0, Played(removed));
            clip.m_hand = hand;
            // Seventy frames, about 0.78 s at Dt, at the docking travel do not re-lock while the
            // loader never left. It locks only after moving 0.4 short and returning.
            for (int i = 0; i < 70; i++) { HandAt(dockedAt); }
            Assert.False(clip.IsPivotLocked);
            HandAt(-0.4f);
            HandAt(dockedAt);
            Assert.True(clip.IsPivotLocked);
        }

        [Fact]
        public void AXButtonTurnsTheLoaderInHandAndTheDockingSideAroundTheBore()
        {
            Gun<TubeFedShotgun>();
            clip = Loader(3);
            // Far from the port, one frame with AXButtonDown turns VisualRoot 90 degrees about the
            // loader's forward and plays AffixClip.
            HandAt(-0.5f);
            hand.Input.AXButtonDown = true;
            HandAt(-0.5f);
            hand.Input.AXButtonDown = false;
            Transform visual = clip.transform.Find("VisualRoot");
            Assert.True(Quaternion.Angle(visual.localRotation, Quaternion.AngleAxis(90f, Vector3.forward)) < 0.5f);
            Assert.Contains(SM.Sounds, s => s.Event == clip.AffixClip);
            // Docking folds the turn into the lock pose: VisualRoot goes back to identity, and the
            // lock rotation becomes Axis turned 90 degrees about the bore. Axis (0, 0.707, 0.707)
            // turned that way becomes (±0.707, 0, 0.707). That is still 45 degrees from +Z but has
            // no Y component, which the last two asserts check.
            Assert.True(Dock());
            Assert.True(Quaternion.Angle(visual.localRotation, Quaternion.identity) < 0.5f);
            Vector3 forward = clip.PivotLockRot * Vector3.forward;
            Assert.Equal(45f, Vector3.Angle(forward, Vector3.forward), 1);
            Assert.True(Mathf.Abs(forward.y) < 0.01f);
        }

        [Fact]
        public void TouchpadTurnsTheLoaderOnlyOutsideStreamlinedMode()
        {
            clip = Loader(0);
            Step();
            Transform visual = clip.transform.Find("VisualRoot");
            // In streamlined mode the east touchpad press is ignored. Out of it, the same held
            // press turns VisualRoot to 90 degrees, and a west press turns it back to identity.
            hand.IsInStreamlinedMode = true;
            hand.Input.TouchpadEastDown = true;
            Step();
            Assert.True(Quaternion.Angle(visual.localRotation, Quaternion.identity) < 0.5f);
            hand.IsInStreamlinedMode = false;
            Step();
            Assert.True(Quaternion.Angle(visual.localRotation, Quaternion.AngleAxis(90f, Vector3.forward)) < 0.5f);
            hand.Input.TouchpadEastDown = false;
            hand.Input.TouchpadWestDown = true;
            Step();
            Assert.True(Quaternion.Angle(visual.localRotation, Quaternion.identity) < 0.5f);
        }

        [Fact]
        public void EmptyLoaderRefitsToARoundOfAnotherCaliberOfferedAtItsNose()
        {
            AM.RegisterRound(FireArmRoundType.a45_70Govt, FireArmRoundClass.FMJ, RoundMesh(0.013f, 0.08f), null, null);
            AM.RegisterRound(Magnum, FireArmRoundClass.FMJ, magnumMesh, null, null);
            clip = Loader(0);
            Step();
            Transform tube = clip.transform.Find("Tube");
            // The empty loader refits to the offered round, and the 45-70's 0.013 diameter and
            // 0.08 length drive the new shape. Capacity becomes 3 and the tube's x scale becomes
            // 0.013/0.0225 of the 12 gauge shell. The ejection point moves 0.0175 forward, which
            // is how much 0.08 exceeds the 0.0625 shell.
            Offer(FireArmRoundType.a45_70Govt, FireArmRoundClass.FMJ);
            Step();
            Assert.Equal(FireArmRoundType.a45_70Govt, clip.RoundType);
            Assert.Equal(3, clip.m_capacity);
            Assert.Equal(0.013f / 0.0225f, tube.localScale.x, 3);
            Assert.Equal(0.14f + 0.0175f, clip.RoundEjectionPos.localPosition.z, 4);
            // A second refit, to the shorter Magnum, grows the display arrays to 6 and spaces
            // shells 0.038 apart from z 0.12, putting the sixth at 0.12 - 5 × 0.038 = -0.07. The
            // ejection point stays at 0.14. The tube scale is expected to be 0.45, not the plain
            // diameter ratio of about 0.42.
            Offer(Magnum, FireArmRoundClass.FMJ);
            Step();
            Assert.Equal((Magnum, 6, 6), (clip.RoundType, clip.m_capacity, clip.DisplayBullets.Length));
            Assert.Equal(0.45f, tube.localScale.x, 3);
            Assert.Equal(0.12f - 5 * 0.038f, clip.transform.InverseTransformPoint(clip.DisplayBullets[5].transform.position).z, 4);
            Assert.Equal(0.14f, clip.RoundEjectionPos.localPosition.z, 4);
        }

        [Theory]
        [InlineData(true, 0.05f)]
        [InlineData(false, 0.2f)]
        public void SpentOrDistantRoundsDoNotRefitTheLoader(bool spent, float distance)
        {
            AM.RegisterRound(Magnum, FireArmRoundClass.FMJ, magnumMesh, null, null);
            clip = Loader(0);
            Step();
            Offer(Magnum, FireArmRoundClass.FMJ, distance, spent);
            Step();
            Assert.Equal((Gauge12, 4), (clip.RoundType, clip.m_capacity));
        }

        [Theory]
        [InlineData("wrapper")]
        [InlineData("mesh")]
        [InlineData("class")]
        public void LoadedLoaderTakesTheCaliberOfItsRoundsWhenItStarts(string by)
        {
            // Each case leaves one clue that the round is Magnum: the shared wrapper, the Magnum
            // mesh, or the FMJ class, which is registered for Magnum but not for 12 gauge here.
            // Buckshot alone would match both calibers.
            FVRObject magnumWrapper = new FVRObject { RoundType = Magnum };
            AM.RegisterRound(Magnum, FireArmRoundClass.Buckshot, magnumMesh, null, magnumWrapper);
            AM.RegisterRound(Magnum, FireArmRoundClass.FMJ, magnumMesh, null, magnumWrapper);
            // Set up inactive so the round is in place before Awake. Activation plus one frame
            // retypes the loader and sets capacity 6.
            clip = Loader(0, active: false);
            clip.LoadedRounds[0] = new LoadedRound
            {
                LR_Class = by == "class" ? FireArmRoundClass.FMJ : FireArmRoundClass.Buckshot,
                LR_Mesh = by == "mesh" ? magnumMesh : null,
                LR_ObjectWrapper = by == "wrapper" ? magnumWrapper : null
            };
            clip.m_numRounds = 1;
            clip.gameObject.SetActive(true);
            Step();
            Assert.Equal((Magnum, 6), (clip.RoundType, clip.m_capacity));
        }

        [Fact]
        public void LoadedLoaderRetypesOnlyToARoundWhoseClassAndMeshMatch()
        {
            AM.RegisterRound(FireArmRoundType.a20gaShotgun, FireArmRoundClass.Buckshot, shell, null, null);
            AM.RegisterRound(Magnum, FireArmRoundClass.Buckshot, magnumMesh, null, null);
            clip = Loader(2);
            Step();
            // A Magnum buckshot round has the right class but not the loaded shells' mesh, and a
            // 20 gauge FMJ round shares the shell mesh but not the class, so neither retypes. 20
            // gauge buckshot, registered with the same shell mesh, matches both and retypes the
            // loader without dropping its 2 rounds.
            Offer(Magnum, FireArmRoundClass.Buckshot);
            Step();
            Offer(FireArmRoundType.a20gaShotgun, FireArmRoundClass.FMJ);
            Step();
            Assert.Equal(Gauge12, clip.RoundType);
            Offer(FireArmRoundType.a20gaShotgun, FireArmRoundClass.Buckshot);
            Step();
            Assert.Equal((FireArmRoundType.a20gaShotgun, 2), (clip.RoundType, clip.m_numRounds));
        }

        // Nested: the plunger is a child named Handle under Handle, as the Plunger tooltip names it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PlungerSlidesByTheEmptiedFractionOfTheStroke(bool nested)
        {
            // One round in four slots leaves three quarters of the stroke emptied. The plunger
            // should sit 0.236 × 0.75 = 0.177 ahead of its start, which is z -0.12 plain, or -0.12
            // + -0.01 = -0.13 when nested.
            clip = Loader(1, active: false);
            if (nested) { Child("Handle", clip.transform.Find("Handle"), new Vector3(0f, 0f, -0.01f)); }
            clip.gameObject.SetActive(true);
            clip.GetComponent<NewSpeedloaderSystem>().PlungerSpeed = 0f;
            Step();
            Assert.Equal((nested ? -0.13f : -0.12f) + 0.236f * 0.75f, clip.transform.Find("VisualRoot/Handle").localPosition.z, 4);
        }

        [Fact]
        public void LoadedRoundsMissingMeshMaterialOrWrapperAreFilledFromTheAmmoManager()
        {
            clip = Loader(0, active: false);
            // Only the class is given. One frame fills in the mesh, material and wrapper with the
            // instances registered for 12 gauge buckshot in the constructor.
            clip.LoadedRounds[0] = new LoadedRound { LR_Class = FireArmRoundClass.Buckshot };
            clip.m_numRounds = 1;
            clip.gameObject.SetActive(true);
            Step();
            LoadedRound r = clip.LoadedRounds[0];
            Assert.Same(shell, r.LR_Mesh);
            Assert.Same(AM.GetRoundMaterial(Gauge12, FireArmRoundClass.Buckshot), r.LR_Material);
            Assert.Same(AM.GetRoundSelfPrefab(Gauge12, FireArmRoundClass.Buckshot), r.LR_ObjectWrapper);
        }

        [Fact]
        public void SpawnLockCopyCarriesRoundTypeRoundsCapacityAndTubeShape()
        {
            AM.RegisterRound(Magnum, FireArmRoundClass.Buckshot, magnumMesh, null, null);
            UniversalSpeedloaderClip prefab = Loader(0, held: false, active: false);
            clip = Loader(0, held: false, active: false);
            // Loader and prefab share an ObjectWrapper whose Prefab is the prefab's object. Three
            // Magnum-mesh rounds make the loader Magnum with capacity 6 on its first frame, and
            // the tube is then rescaled by hand.
            clip.ObjectWrapper = prefab.ObjectWrapper = new FVRObject { ItemID = "Speedloader", Prefab = prefab.gameObject };
            for (int i = 0; i < 3; i++) { clip.LoadedRounds[i] = new LoadedRound { LR_Class = FireArmRoundClass.Buckshot, LR_Mesh = magnumMesh }; }
            clip.m_numRounds = 3;
            clip.gameObject.SetActive(true);
            Step();
            clip.transform.Find("Tube").localScale = new Vector3(0.7f, 0.7f, 1.2f);

            UniversalSpeedloaderClip copy = clip.DuplicateFromSpawnLock(hand).GetComponent<UniversalSpeedloaderClip>();
            Assert.Equal((Magnum, 6, 3), (copy.RoundType, copy.m_capacity, copy.m_numRounds));
            // Rounds are copied as new objects that still share the mesh. After a frame, the copy
            // keeps the hand-set tube scale.
            Assert.NotSame(clip.LoadedRounds[2], copy.LoadedRounds[2]);
            Assert.Same(magnumMesh, copy.LoadedRounds[2].LR_Mesh);
            Step();
            Assert.Equal(new Vector3(0.7f, 0.7f, 1.2f), copy.transform.Find("Tube").localScale);
        }

        [Fact]
        public void SpawnLockCopyWhoseBaseDuplicateThrowsIsNull()
        {
            // Unlike the previous test, no ObjectWrapper is assigned here. The copy comes back
            // null and the failure is logged.
            clip = Loader(2, held: false);
            Assert.Null(clip.DuplicateFromSpawnLock(hand));
            Assert.Contains(UnityEngine.Debug.Messages, m => m.StartsWith("[Speedloader] spawn-lock duplicate threw"));
        }

        [Fact]
        public void RoundTypeIsSavedAndRestoredThroughTheFlags()
        {
            clip = Loader(0, held: false);
            clip.RoundType = Magnum;
            Dictionary<string, string> flags = clip.GetFlagDic();
            // The flag value is the enum's integer in decimal text, and a fresh loader reads it
            // back.
            Assert.Equal(((int)Magnum).ToString(), flags[UniversalSpeedloaderClip.FlagRoundType]);
            UniversalSpeedloaderClip restored = Loader(0, held: false);
            restored.ConfigureFromFlagDic(flags);
            Assert.Equal(Magnum, restored.RoundType);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("x")]
        [InlineData("999")]
        public void MissingEmptyNonNumericOrUndefinedRoundTypeFlagLeavesIt(string value)
        {
            clip = Loader(0, held: false);
            Dictionary<string, string> flags = new Dictionary<string, string>();
            // A null value leaves the key out entirely. Every case is expected to keep the
            // prefab's 12 gauge.
            if (value != null) { flags[UniversalSpeedloaderClip.FlagRoundType] = value; }
            clip.ConfigureFromFlagDic(flags);
            Assert.Equal(Gauge12, clip.RoundType);
        }

        [Fact]
        public void AwakeFillsEmptyRoundSlotsFromTheLastLoadedRound()
        {
            clip = Loader(0, held: false, active: false);
            LoadedRound last = new LoadedRound { LR_Class = FireArmRoundClass.AP, LR_Mesh = shell };
            // Five slots with m_numRounds 3: slot 0 holds an empty but present round, and slot 2
            // is the last loaded one. Activation alone, with no frame, replaces each null slot,
            // both inside and past the count, with a separate round carrying slot 2's class and
            // mesh.
            clip.LoadedRounds = new[] { new LoadedRound(), null, last, null, null };
            clip.m_numRounds = 3;
            clip.gameObject.SetActive(true);
            Assert.All(clip.LoadedRounds, r => Assert.NotNull(r));
            Assert.Equal(FireArmRoundClass.AP, clip.LoadedRounds[1].LR_Class);
            Assert.NotSame(last, clip.LoadedRounds[4]);
            Assert.Same(shell, clip.LoadedRounds[4].LR_Mesh);
        }

        [Fact]
        public void DumpStateLogsAndGizmosDrawTheAttachSphereAndTheDockedLine()
        {
            Gun<TubeFedShotgun>();
            clip = Loader(3);
            Dock();
            NewSpeedloaderSystem system = clip.GetComponent<NewSpeedloaderSystem>();
            // The dump method is found by reflection through its ContextMenu label among the
            // non-public instance methods, then invoked on the docked system.
            typeof(NewSpeedloaderSystem).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(m => m.GetCustomAttribute<ContextMenuAttribute>()?.menuItem == "Speedloader: Dump State").Invoke(system, null);
            // The logged line begins with the docked state: attached flag, gun type name, round
            // type, and rounds over capacity, 3/4 here.
            Assert.Contains(UnityEngine.Debug.Messages, m => m.StartsWith("[Speedloader] attached=True gun=TubeFedShotgun roundType=a12gaShotgun rounds=3/4"));
            // OnDrawGizmosSelected is called as the editor would call it. It should draw a wire
            // sphere of AttachRange and, while docked, a line that ends at the port.
            Call(system, "OnDrawGizmosSelected");
            Assert.Contains(Gizmos.Drawn, s => s.Kind == "WireSphere" && s.Radius == system.AttachRange);
            Assert.Contains(Gizmos.Drawn, s => s.Kind == "Line" && s.B == port.position);
        }
    }
}
