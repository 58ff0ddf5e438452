/*
 * Checks when a knife's blade colliders spark on a metal surface. Each test builds a surface,
 * feeds the component one hand-made collision through OnCollisionEnter, and then reads the spark
 * impacts and sounds it produced, or the one-shot clips and prefab it uses instead. The outcome
 * depends on which own collider was hit, on the clash speed, on whether the knife is held, on the
 * target's material and on a short cooldown after each clash.
 */
using System.Linq;
using Dravirix;
using FistVR;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MetalClashTests : World
    {
        readonly FVRViveHand hand = Hand("RightHand", Vector3.zero);
        readonly FVRPhysicalObject knife;
        readonly Rigidbody body;
        readonly BoxCollider blade, grip;
        readonly MetalClashSparks sparks;
        readonly MatDef metal = new MatDef { SoundType = MatSoundType.Metal };
        /// <summary>
        /// Every synthetic contact is at this point, which spark position asserts compare against.
        /// </summary>
        static readonly Vector3 Contact = new Vector3(0f, 0f, 0.2f);

        // A knife whose blade collider may clash; its grip collider may not.
        public MetalClashTests()
        {
            GameObject go = new GameObject("Knife");
            go.SetActive(false);
            knife = go.AddComponent<FVRPhysicalObject>();
            body = go.AddComponent<Rigidbody>();
            blade = Child("Blade", go.transform, new Vector3(0f, 0f, 0.1f)).gameObject.AddComponent<BoxCollider>();
            grip = Child("Grip", go.transform, Vector3.zero).gameObject.AddComponent<BoxCollider>();
            sparks = go.AddComponent<MetalClashSparks>();
            sparks.BladeColliders = new Collider[] { blade };
            sparks.HardClashBuzz = new FVRHapticBuzzProfile();
            go.SetActive(true);
        }

        /// <summary>
        /// Builds a wall with a child collider. The PMat goes on the child, or on the parent when
        /// onParent is set. A PhysicMaterial is added only when a name is given.
        /// </summary>
        static Collider Surface(MatDef def, string physicMaterial = null, bool onParent = false)
        {
            GameObject wall = new GameObject("Wall");
            Transform face = Child("Face", wall.transform, Vector3.zero);
            if (def != null) { (onParent ? wall : face.gameObject).AddComponent<PMat>().MatDef = def; }
            BoxCollider c = face.gameObject.AddComponent<BoxCollider>();
            if (physicMaterial != null) { c.sharedMaterial = new PhysicMaterial(physicMaterial); }
            return c;
        }

        void Clash(Collider other, float speed, Collider mine = null)
        {
            // One contact with an upward normal, and relative velocity of the given speed along x;
            // the blade is the own collider unless another is passed.
            Collision collision = new Collision
            {
                relativeVelocity = new Vector3(speed, 0f, 0f),
                contacts = new[] { new ContactPoint { point = Contact, normal = Vector3.up, thisCollider = mine ?? blade, otherCollider = other } }
            };
            Call(sparks, "OnCollisionEnter", collision);
        }

        [Fact]
        public void SoftClashOnMetalSparksSmallWithTheNativeSoundThenCoolsDown()
        {
            knife.m_hand = hand;
            Collider wall = Surface(metal);
            // The collision's relative speed is zero, so this clash relies on the knife's own 2
            // m/s velocity.
            body.velocity = new Vector3(2f, 0f, 0f);
            Clash(wall, 0f);
            FXM.Impact spark = Assert.Single(FXM.Impacts);
            Assert.Equal(((int)BallisticImpactEffectType.Sparks, ImpactEffectMagnitude.Small, false, Contact), (spark.EffectIndex, spark.Magnitude, spark.Tinted, spark.Point));
            SM.Sound sound = Assert.Single(SM.Sounds);
            Assert.Equal((ImpactType.Knife, MatSoundType.Metal, AudioImpactIntensity.Medium), (sound.Impact, sound.Mat, sound.Intensity));
            // A soft clash gives no haptic buzz even though the knife is held.
            Assert.Empty(hand.Buzzes);
            // An immediate second clash is ignored, while one after 0.12 s spawns again, so the
            // cooldown is shorter than that.
            Clash(wall, 0f);
            Assert.Single(FXM.Impacts);
            StepFor(0.12f);
            Clash(wall, 0f);
            Assert.Equal(2, FXM.Impacts.Count);
        }

        [Fact]
        public void HardClashWhileHeldSparksMediumTintedSoundsHardAndBuzzes()
        {
            knife.m_hand = hand;
            // Setting a spark colour makes the vanilla impact tinted.
            sparks.VanillaSparkColor = new Color(1f, 0.5f, 0f);
            // At 5 m/s the clash counts as hard: medium sparks, hard sound and the HardClashBuzz
            // on the holding hand.
            Clash(Surface(metal), 5f);
            FXM.Impact spark = Assert.Single(FXM.Impacts);
            Assert.Equal((ImpactEffectMagnitude.Medium, true), (spark.Magnitude, spark.Tinted));
            Assert.Equal(AudioImpactIntensity.Hard, Assert.Single(SM.Sounds).Intensity);
            Assert.Equal(new[] { sparks.HardClashBuzz }, hand.Buzzes);
        }

        [Theory]
        [InlineData("hard surface", true)]
        [InlineData("sparks effect", true)]
        [InlineData("wood", false)]
        [InlineData("allowed", true)]
        [InlineData("not allowed", false)]
        [InlineData("on parent", true)]
        [InlineData("metal name", true)]
        [InlineData("rubber name", false)]
        public void ATargetIsMetalByItsMatDefTheAllowListOrItsPhysicsMaterialName(string target, bool clashes)
        {
            MatDef wood = new MatDef { SoundType = MatSoundType.Wood };
            Collider wall = target == "hard surface" ? Surface(new MatDef { SoundType = MatSoundType.HardSurface })
                : target == "sparks effect" ? Surface(new MatDef { SoundType = MatSoundType.Wood, ImpactEffectType = BallisticImpactEffectType.Sparks })
                : target == "wood" || target == "allowed" ? Surface(wood)
                : target == "not allowed" ? Surface(metal)
                : target == "on parent" ? Surface(metal, null, true)
                : Surface(null, target == "metal name" ? "SheetMetal_Rough" : "Rubber");
            // "not allowed" also contains "allowed", so both rows use an allow list holding only
            // wood: the wood surface then clashes and the metal one does not.
            if (target.Contains("allowed")) { sparks.AllowedTargetMatDefs = new[] { wood }; }
            Clash(wall, 3f);
            Assert.Equal(clashes, FXM.Impacts.Count == 1);
            Assert.Equal(clashes, SM.Sounds.Count == 1);
        }

        [Theory]
        [InlineData(1f, false)]
        [InlineData(3f, true)]
        public void SlowHitsAndHitsOnOtherCollidersDoNothing(float speed, bool onGrip)
        {
            // A 1 m/s hit on the blade is too slow, and a 3 m/s hit on the grip is on a collider
            // that is not a blade, so neither clashes.
            Clash(Surface(metal), speed, onGrip ? grip : null);
            Assert.Empty(FXM.Impacts);
            Assert.Empty(SM.Sounds);
        }

        [Fact]
        public void CustomSparksAreSpawnedAndDestroyedAfterTheirLifetimeWithACustomClip()
        {
            sparks.UseVanillaSparks = false;
            sparks.UseNativeImpactSound = false;
            sparks.CustomSparkPrefab = new GameObject("Sparks");
            sparks.CustomSparkPrefab.AddComponent<MeshRenderer>();
            AudioClip clang = Clip("Clang");
            sparks.CustomClashClips = new[] { clang };
            Clash(Surface(metal), 3f);
            // The prefab clone is found by Unity's "(Clone)" name suffix.
            MeshRenderer spawned = Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "Sparks(Clone)");
            Assert.Equal(Contact, spawned.transform.position);
            // The clone's forward axis is turned to match the contact normal.
            Assert.True(Vector3.Angle(spawned.transform.forward, Vector3.up) < 0.1f);
            // Expected volume: Lerp(0.45, 1, 0.5) = 0.725, times 0.9 gives 0.6525.
            AssertOneShot(sparks.GetComponent<AudioSource>(), clang, Mathf.Lerp(0.45f, 1f, 0.5f) * 0.9f);
            Assert.Empty(FXM.Impacts);
            Assert.Empty(SM.Sounds);
            // The clone is destroyed within 1.05 s, and a destroyed Unity object compares equal to
            // null.
            StepFor(1.05f);
            Assert.True(spawned == null);
        }

        static void AssertOneShot(AudioSource source, AudioClip clip, float volume)
        {
            var shot = Assert.Single(source.OneShots);
            Assert.Same(clip, shot.Key);
            Assert.Equal(volume, shot.Value, 4);
        }

        [Fact]
        public void SelectedGizmosOutlineTheBladeColliders()
        {
            Call(sparks, "OnDrawGizmosSelected");
            Gizmos.Shape cube = Assert.Single(Gizmos.Drawn);
            // Only the blade is drawn, as a wire cube matching its bounds; the grip is not
            // outlined.
            Assert.Equal(("WireCube", blade.bounds.center, blade.bounds.size), (cube.Kind, cube.A, cube.B));
        }
    }
}
