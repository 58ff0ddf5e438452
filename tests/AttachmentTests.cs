/*
 * Tests the muzzle, barrel, fire-selector, animation-proxy, material, multiple-muzzle and
 * animator-audio components against a "Rifle" ClosedBoltWeapon built fresh for each test. Every
 * muzzle entry takes its values from its index, so AssertSelected can check the whole applied
 * state from that index alone. Components are driven through SimpleInteraction, Step and
 * GM.CurrentSceneSettings.OnShotFired. Results are read back from weapon fields, transforms,
 * SM.Sounds, Debug.Messages and the fired projectiles.
 */
using System.Linq;
using Dravirix;
using FistVR;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AttachmentTests : World
    {
        /// <summary>
        /// One hand serves every test, both as the interacting hand and, in the fire-selector test,
        /// as the hand holding the weapon.
        /// </summary>
        readonly FVRViveHand hand = Hand("RightHand", Vector3.zero);
        readonly ClosedBoltWeapon weapon;
        readonly Transform[] positions = new Transform[3];
        readonly GameObject[] objects = new GameObject[3];
        /// <summary>
        /// Entry i has i effects, so the length of weapon.MuzzleEffects shows which entry was
        /// applied last.
        /// </summary>
        readonly MuzzleEffect[][] effects = { new MuzzleEffect[0], new MuzzleEffect[1], new MuzzleEffect[2] };

        public AttachmentTests()
        {
            weapon = new GameObject("Rifle").AddComponent<ClosedBoltWeapon>();
            for (int i = 0; i < 3; i++)
            {
                // Each muzzle point is distinct, e.g. i = 2 gives (0, 0.02, 0.7), while the three
                // muzzle objects all sit at the rifle's origin.
                positions[i] = Child("MuzzlePos" + i, weapon.transform, new Vector3(0f, i * 0.01f, 0.5f + i * 0.1f));
                objects[i] = Child("Muzzle" + i, weapon.transform, Vector3.zero).gameObject;
            }
        }

        T Interactive<T>() where T : FVRInteractiveObject { return Child("Switch", weapon.transform, Vector3.zero).gameObject.AddComponent<T>(); }

        /// <summary>
        /// Expected state of entry index: only objects[index] is active, state and effect size
        /// alternate as index % 2, and both accuracy class and damping equal index, e.g. index 1
        /// gives state 1, class 1, size 1 and one effect.
        /// </summary>
        void AssertSelected(int index)
        {
            for (int i = 0; i < 3; i++) { Assert.Equal(i == index, objects[i].activeSelf); }
            Assert.Equal((FVRFireArm.MuzzleState)(index % 2), weapon.DefaultMuzzleState);
            Assert.Equal(((FVRFireArmMechanicalAccuracyClass)index, (FVRFireArmMechanicalAccuracyClass)index), (weapon.AccuracyClass, weapon.DefaultMuzzleDamping));
            Assert.Equal((MuzzleEffectSize)(index % 2), weapon.DefaultMuzzleEffectSize);
            Assert.Equal(index, weapon.MuzzleEffects.Length);
        }

        [Fact]
        public void MuzzleSwitchSelectsTheNextEntryAndItsMuzzleEachInteraction()
        {
            MuzzleSwitch toggle = Interactive<MuzzleSwitch>();
            toggle.Weapon = weapon;
            toggle.AudEvent_Toggle = new AudioEvent();
            toggle.MuzzlesIndexes = Enumerable.Range(0, 3).Select(i => new MuzzleSwitch.Muzzles
            {
                MuzzlePosition = positions[i], MuzzleObject = objects[i], MuzzleState = (FVRFireArm.MuzzleState)(i % 2),
                MuzzleDamping = (FVRFireArmMechanicalAccuracyClass)i, CustomMuzzleEffectSize = (MuzzleEffectSize)(i % 2), CustomMuzzleEffects = effects[i]
            }).ToArray();
            // The first interaction selects entry 1, so selection starts at entry 0 and advances
            // by one on each interaction.
            toggle.SimpleInteraction(hand);
            AssertSelected(1);
            Assert.Same(positions[1], weapon.MuzzlePos);
            Assert.Contains(SM.Sounds, s => s.Event == toggle.AudEvent_Toggle && s.Method == "PlayCoreSound");
            // Two more interactions go 1 → 2 → 0, wrapping past the last entry.
            toggle.SimpleInteraction(hand);
            toggle.SimpleInteraction(hand);
            AssertSelected(0);
            Assert.Same(positions[0], weapon.MuzzlePos);
        }

        [Fact]
        public void DualBarrelMovesTheMuzzleHolderInsteadOfTheMuzzlePos()
        {
            M4TZombieDualBarrelSystem toggle = Interactive<M4TZombieDualBarrelSystem>();
            toggle.Weapon = weapon;
            toggle.AudEvent_Toggle = new AudioEvent();
            Transform holder = Child("MuzzleHolder", weapon.transform, Vector3.zero);
            toggle.MuzzlePozHolder = holder.gameObject;
            // MuzzlePos points at the holder before any toggle, so the later Same check shows the
            // component moved the holder rather than replacing MuzzlePos.
            weapon.MuzzlePos = holder;
            toggle.MuzzlesIndexes = Enumerable.Range(0, 3).Select(i => new M4TZombieDualBarrelSystem.Muzzles
            {
                MuzzlePosition = positions[i], MuzzleObject = objects[i], MuzzleState = (FVRFireArm.MuzzleState)(i % 2),
                MuzzleDamping = (FVRFireArmMechanicalAccuracyClass)i, CustomMuzzleEffectSize = (MuzzleEffectSize)(i % 2), CustomMuzzleEffects = effects[i]
            }).ToArray();
            toggle.SimpleInteraction(hand);
            AssertSelected(1);
            Assert.Equal(positions[1].position, holder.position);
            Assert.Same(holder, weapon.MuzzlePos);
            toggle.SimpleInteraction(hand);
            toggle.SimpleInteraction(hand);
            AssertSelected(0);
            Assert.Equal(positions[0].position, holder.position);
        }

        [Fact]
        public void FireSelectorPicksTheMuzzleOnlyWhileHeld()
        {
            // Selector value 0 maps to positions[1] and value 2 maps to positions[2]; any other
            // value matches neither.
            MuzzlePointForDiffModes modes = weapon.gameObject.AddComponent<MuzzlePointForDiffModes>();
            modes.Weapon = weapon;
            modes.FireSelectorPosition1 = 0;
            modes.FireSelectorPosition2 = 2;
            modes.Muzzle1 = positions[1];
            modes.Muzzle2 = positions[2];
            weapon.m_fireSelectorMode = 2;
            Step();
            // Mode 2 matches, but while no hand holds the weapon nothing is applied.
            Assert.Null(weapon.MuzzlePos);
            weapon.m_hand = hand;
            Step();
            Assert.Equal((positions[2], positions[2]), (weapon.MuzzlePos, weapon.CurrentMuzzle));
            weapon.m_fireSelectorMode = 1;
            Step();
            // Mode 1 matches neither position, so the muzzle set in the previous step stays.
            Assert.Same(positions[2], weapon.MuzzlePos);
            weapon.m_fireSelectorMode = 0;
            Step();
            Assert.Equal((positions[1], positions[1]), (weapon.MuzzlePos, weapon.CurrentMuzzle));
        }

        [Theory]
        [InlineData(false, 0, false, 1f)]
        [InlineData(true, 0, false, 2f)]
        [InlineData(true, 0, true, 0f)]
        [InlineData(true, 3, false, 0f)]
        public void AnimationProxyShowsNoMagazineOrEmptyGun(bool magazine, int rounds, bool chambered, float x)
        {
            M7SBAnimController anim = weapon.gameObject.AddComponent<M7SBAnimController>();
            anim.Weapon = weapon;
            // The proxy starts at x = 5, so every row, including those expecting 0, proves the
            // component wrote the position.
            anim.Proxy = Child("Proxy", weapon.transform, new Vector3(5f, 0f, 0f));
            weapon.Chamber = weapon.gameObject.AddComponent<FVRFireArmChamber>();
            if (chambered) { weapon.Chamber.m_round = new GameObject("Round").AddComponent<FVRFireArmRound>(); }
            if (magazine)
            {
                weapon.Magazine = Child("Magazine", weapon.transform, Vector3.zero).gameObject.AddComponent<FVRFireArmMagazine>();
                weapon.Magazine.m_capacity = 5;
                weapon.Magazine.m_numRounds = rounds;
            }
            Step();
            Assert.Equal(new Vector3(x, 0f, 0f), anim.Proxy.localPosition);
        }

        [Fact]
        public void MaterialSwitchAppliesItsStartAndCyclesEverySetByTheLongest()
        {
            Material[] mats = "ABC".Select(c => new Material((Shader)null) { name = c.ToString() }).ToArray();
            Renderer first = Child("Body", weapon.transform, Vector3.zero).gameObject.AddComponent<MeshRenderer>();
            Renderer second = Child("Grip", weapon.transform, Vector3.zero).gameObject.AddComponent<MeshRenderer>();
            GameObject go = Child("Skin", weapon.transform, Vector3.zero).gameObject;
            // The object is kept inactive while its fields are filled; the check after
            // SetActive(true) expects the start index to be applied already at that point.
            go.SetActive(false);
            MaterialSwitch skin = go.AddComponent<MaterialSwitch>();
            skin.CurMaterialIndex = 1;
            skin.AudEvent_Toggle = new AudioEvent();
            skin.MaterialSets = new[]
            {
                new MaterialSwitch.MaterialSet { Materials = mats, Renderers = new[] { first } },
                new MaterialSwitch.MaterialSet { Materials = new[] { mats[2], mats[0] }, Renderers = new[] { second } }
            };
            go.SetActive(true);
            // At start index 1, set 0 gives mats[1] = B and set 1 gives its second material,
            // mats[0] = A; the " (Instance)" suffix shows each renderer got its own copy through
            // Renderer.material.
            Assert.Equal(("B (Instance)", "A (Instance)"), (first.sharedMaterial.name, second.sharedMaterial.name));
            skin.SimpleInteraction(hand);
            Assert.Equal(2, skin.CurMaterialIndex);
            // Index 2 is within the longest set (3 materials), so it is kept; set 0 shows mats[2]
            // = C, and set 1 wraps 2 % 2 = 0 to its first material, also C.
            Assert.Equal(("C (Instance)", "C (Instance)"), (first.sharedMaterial.name, second.sharedMaterial.name));
            Assert.Contains(SM.Sounds, s => s.Event == skin.AudEvent_Toggle);
        }

        [Fact]
        public void MaterialSwitchWithNoSetsOnlyWarns()
        {
            MaterialSwitch skin = Interactive<MaterialSwitch>();
            skin.MaterialSets = new MaterialSwitch.MaterialSet[0];
            skin.SimpleInteraction(hand);
            // With no sets the interaction only logs the warning and plays no toggle sound.
            Assert.Contains("Cannot toggle materials: MaterialSets is null or empty", UnityEngine.Debug.Messages);
            Assert.Empty(SM.Sounds);
        }

        /// <summary>
        /// The expected muzzle speed follows from these values: 400 × 1.5 = 600. Two projectiles
        /// are fired per muzzle point.
        /// </summary>
        FVRFireArmRound ChamberedRound(FVRFireArm gun)
        {
            FVRFireArmChamber chamber = Child("Chamber", gun.transform, Vector3.zero).gameObject.AddComponent<FVRFireArmChamber>();
            chamber.ChamberVelocityMultiplier = 1.5f;
            chamber.m_round = new GameObject("Shell").AddComponent<FVRFireArmRound>();
            chamber.m_round.NumProjectiles = 2;
            chamber.m_round.BallisticProjectilePrefab = new GameObject("Pellet");
            chamber.m_round.BallisticProjectilePrefab.AddComponent<BallisticProjectile>().MuzzleVelocityBase = 400f;
            gun.FChambers.Add(chamber);
            // Points the gun's own muzzle at positions[0], apart from the two extra points given
            // to MultipleMuzzle.
            gun.CurrentMuzzle = positions[0];
            return chamber.m_round;
        }

        MultipleMuzzle MultipleMuzzle()
        {
            MultipleMuzzle extra = weapon.gameObject.AddComponent<MultipleMuzzle>();
            extra.FireArm = weapon;
            extra.MuzzlePoints = new[] { positions[1], positions[2] };
            return extra;
        }

        [Fact]
        public void MultipleMuzzleFiresEveryProjectileOfTheRoundFromEveryMuzzlePoint()
        {
            ChamberedRound(weapon);
            MultipleMuzzle();
            GM.CurrentSceneSettings.OnShotFired(weapon);
            BallisticProjectile[] fired = Object.FindObjectsOfType<BallisticProjectile>().Where(p => p.Fired).ToArray();
            // Only the two extra points count here: 2 points × 2 projectiles = 4 fired pellets.
            Assert.Equal(4, fired.Length);
            Assert.All(fired, p => Assert.Equal((600f, weapon), (p.FiredVelocity, p.FiredFrom)));
            // Pellets spawn 0.005 behind their point along its forward; with identity rotations
            // positions[2] at (0, 0.02, 0.7) gives (0, 0.02, 0.695), and two of the four pellets
            // are there.
            Assert.Equal(2, fired.Count(p => Vector3.Distance(p.transform.position, positions[2].position - positions[2].forward * 0.005f) < 1e-5f));
        }

        [Theory]
        [InlineData("other gun")]
        [InlineData("no chambers")]
        [InlineData("no prefab")]
        public void MultipleMuzzleSpawnsNothingForOtherGunsEmptyChambersOrARoundWithoutPrefab(string why)
        {
            // "no chambers" never adds a chamber, so FChambers stays empty; "no prefab" keeps the
            // chamber and round but clears the round's prefab.
            if (why != "no chambers") { FVRFireArmRound round = ChamberedRound(weapon); if (why == "no prefab") { round.BallisticProjectilePrefab = null; } }
            MultipleMuzzle();
            FVRFireArm shooter = weapon;
            // In the "other gun" case both guns hold a chambered round, so the only difference is
            // which gun OnShotFired reports.
            if (why == "other gun") { shooter = new GameObject("Other").AddComponent<FVRFireArm>(); ChamberedRound(shooter); }
            GM.CurrentSceneSettings.OnShotFired(shooter);
            Assert.DoesNotContain(Object.FindObjectsOfType<BallisticProjectile>(), p => p.Fired);
        }

        [Fact]
        public void AnimatorStateEntryPlaysItsAudioSource()
        {
            GameObject go = new GameObject("Animated");
            Animator animator = go.AddComponent<Animator>();
            AudioSource audio = go.AddComponent<AudioSource>();
            // The AudioSource sits on the same object as the animator handed to OnStateEnter; a
            // default state info and layer 0 are enough for it to start playing.
            new AudioPlayer().OnStateEnter(animator, default(AnimatorStateInfo), 0);
            Assert.True(audio.isPlaying);
        }
    }
}
