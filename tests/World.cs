// Test helpers: each test starts from an empty scene, as a fresh game session would.
using System;
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Base of every test class. Its constructor resets the static engine loop, managers and game
    /// globals, so each test starts from the same empty state.
    /// </summary>
    public abstract class World
    {
        /// <summary>
        /// Fixed frame time of 1/90 s, used by every Step.
        /// </summary>
        protected const float Dt = 1f / 90f;

        protected World()
        {
            // These registries are static and shared by all tests, which is why the assembly turns
            // off parallel test runs.
            EngineLoop.Reset();
            AM.Clear();
            SM.Sounds.Clear();
            FXM.Decals.Clear();
            FXM.Impacts.Clear();
            Gizmos.Drawn.Clear();
            UnityEngine.Debug.Messages.Clear();
            PM.DefaultMatDef = null;
            GM.CurrentSceneSettings = new FVRSceneSettings();
            GM.CurrentPlayerBody = null;
            GM.Options = new GameOptions();
            GM.CurrentMovementManager = new FVRMovementManager();
        }

        protected static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        protected static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) { EngineLoop.Step(Dt); }
        }

        /// <summary>
        /// Rounds up to whole frames: 0.05 s is 4.5 frames, so 5 frames run.
        /// </summary>
        protected static void StepFor(float seconds) { Step((int)Math.Ceiling(seconds / Dt)); }

        protected static FVRViveHand Hand(string name, Vector3 position)
        {
            FVRViveHand hand = new GameObject(name).AddComponent<FVRViveHand>();
            hand.transform.position = position;
            return hand;
        }

        /// <summary>Calls a message the editor or engine sends, by name.</summary>
        protected static void Call(object target, string message, params object[] args)
        {
            // Searches public and non-public instance methods by name. An unknown name makes
            // GetMethod return null, so the Invoke call throws a NullReferenceException.
            target.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);
        }

        protected static AudioClip Clip(string name) { return new AudioClip { name = name }; }

        protected static int Played(AudioClip clip)
        {
            // Counts every played sound whose event lists the clip, skipping entries with no
            // event, so a clip played twice counts 2.
            return SM.Sounds.FindAll(s => s.Event != null && s.Event.Clips.Contains(clip)).Count;
        }
    }
}
