// Stand-in for Unity's audio: clips hold silent samples; a source plays on the frame clock and prints what it starts.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data; int frequencyHz = 44100, channelCount = 1;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        { var c = new AudioClip { name = name, channelCount = channels, frequencyHz = frequency, data = new float[lengthSamples * channels] }; c.loadState = AudioDataLoadState.Loaded; return c; }
        public int samples => data.Length / channelCount;
        public int frequency => frequencyHz;
        public int channels => channelCount;
        public float length => samples / (float)frequencyHz;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }
        public bool GetData(float[] into, int offsetSamples)
        {
            if (loadState != AudioDataLoadState.Loaded) return false;
            for (int i = 0; i < into.Length; i++) { int k = offsetSamples * channelCount + i; into[i] = k < data.Length ? data[k] : 0f; }
            return true;
        }
        public bool SetData(float[] from, int offsetSamples) { Array.Copy(from, 0, data, offsetSamples * channelCount, Math.Min(from.Length, data.Length - offsetSamples * channelCount)); return true; }
    }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip; public float volume = 1, pitch = 1, spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] bool playing; [NonSerialized] float startedAt, startOffset;
        [NonSerialized] readonly List<KeyValuePair<AudioClip, float>> oneShots = new List<KeyValuePair<AudioClip, float>>();
        static void Print(AudioSource s, AudioClip c, float at, float vol) =>
            EngineLoop.Output("[Audio] " + s.name + " plays " + (c ? c.name : "nothing") + " at " + at.ToString("F2", CultureInfo.InvariantCulture) + "s volume " + vol.ToString("F2", CultureInfo.InvariantCulture));
        public void Play() { if (!clip) return; playing = true; startedAt = Time.time; Print(this, clip, startOffset, volume); }
        public void Stop() { playing = false; startOffset = 0; oneShots.Clear(); }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (!c) return; oneShots.Add(new KeyValuePair<AudioClip, float>(c, Time.time)); Print(this, c, 0, volume * volumeScale); }
        float Elapsed => (Time.time - startedAt) * pitch + startOffset;
        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                oneShots.RemoveAll(p => !p.Key || Time.time - p.Value >= p.Key.length);
                return oneShots.Count > 0 || playing && clip && (loop || Elapsed < clip.length);
            }
        }
        public float time
        {
            get { if (!clip) return 0; if (!playing) return startOffset; float e = Elapsed; return loop ? e % clip.length : Math.Min(e, clip.length); }
            set { startOffset = value; startedAt = Time.time; }
        }
        public int timeSamples { get { return clip ? (int)(time * clip.frequency) : 0; } set { time = clip ? value / (float)clip.frequency : 0; } }
        internal IEnumerable<KeyValuePair<AudioClip, float>> Sounding
        {
            get
            {
                if (isPlaying && playing && clip && (loop || Elapsed < clip.length)) yield return new KeyValuePair<AudioClip, float>(clip, time);
                foreach (var p in oneShots.ToArray()) yield return new KeyValuePair<AudioClip, float>(p.Key, Time.time - p.Value);
            }
        }
        /// <summary>What this source sounds now: each clip with its playback time (the host's view of the speakers).</summary>
        public KeyValuePair<AudioClip, float>[] SoundingNow() => isActiveAndEnabled ? new List<KeyValuePair<AudioClip, float>>(Sounding).ToArray() : new KeyValuePair<AudioClip, float>[0];
    }
}
