// Stand-in for UnityEngine's audio and animation types (AudioClip, AudioSource, Animator, StateMachineBehaviour):
// plain play state and a record of one-shots. No sound is made.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        bool m_playing;

        /// <summary>Each PlayOneShot, as the clip and its volume scale.</summary>
        public readonly List<KeyValuePair<AudioClip, float>> OneShots = new List<KeyValuePair<AudioClip, float>>();

        public bool isPlaying { get { return m_playing; } }
        public void Play() { m_playing = true; }
        public void Stop() { m_playing = false; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { OneShots.Add(new KeyValuePair<AudioClip, float>(clip, volumeScale)); }
    }

    public class Animator : Behaviour { }

    public struct AnimatorStateInfo { }

    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
