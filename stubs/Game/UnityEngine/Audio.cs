// Stand-in for Unity's audio: AudioClip keeps its samples, AudioSource keeps its settings and plays
// for the clip's length of game time. Nothing is heard; every sound started is recorded in
// StandIn.Engine.Sounds for the host.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIn;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] _data;
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>The length in seconds.</summary>
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples from offsetSamples on, wrapping round past the end.</summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            for (int i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from offsetSamples on, wrapping round past the end.</summary>
        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            for (int i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float _startedAt = float.NaN;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;

        public bool isPlaying => !float.IsNaN(_startedAt) && clip != null && isActiveAndEnabled && (loop || Time.time - _startedAt < clip.length);

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            _startedAt = Time.time;
            Engine.Played(clip, transform.position, volume);
        }

        public void Stop() => _startedAt = float.NaN;

        /// <summary>Plays the clip once at a point in the world.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            Engine.Played(clip, position, volume);
        }
    }
}
