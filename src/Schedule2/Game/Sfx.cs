/*
 * Wraps AudioClip creation and sample upload. SetData returns false for a null clip instead of
 * calling into it, and otherwise passes on Unity's own result.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Schedule2.Game
{
    // Thin wrappers for creating audio clips and filling them with samples.
    public static class Sfx
    {
        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int offset)
            => clip != null && clip.SetData(data, offset);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => AudioClip.Create(name, lengthSamples, channels, frequency, stream);
    }
}
