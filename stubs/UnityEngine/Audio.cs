// Stand-in for the Unity engine's AudioSource, AudioClip and AudioMixerGroup: data holders (own code, written from the plug-in's callers).
using System;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int samples { get; internal set; }
        public int channels { get; internal set; } = 1;
        public int frequency { get; internal set; } = 44100;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_playing;
        float m_time;
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => m_playing && clip != null && isActiveAndEnabled && (loop || m_time + (Time.time - m_started) < clip.length);
        float m_started;
        /// <summary>
        /// Time here follows Time.time whatever the pitch, whereas Unity's playback position moves
        /// at the pitch rate.
        /// </summary>
        public float time { get => m_playing ? m_time + (Time.time - m_started) : m_time; set { m_time = value; m_started = Time.time; } }
        public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set => time = clip != null && clip.frequency > 0 ? value / (float)clip.frequency : 0f; }
        public void Play() { m_playing = true; m_started = Time.time; }
        /// <summary>
        /// This does nothing here: no sound is tracked and isPlaying does not change, whereas Unity
        /// plays the clip once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { m_playing = false; m_time = 0f; }
        public void Pause() { m_time = time; m_playing = false; }
        internal override void AfterClone() => OnGameObjectDeactivated();
        internal override void OnGameObjectDeactivated() { m_playing = false; m_time = 0f; }
        internal override void OnGameObjectActivated() { if (playOnAwake && clip != null && m_enabled) Play(); }
    }
}
