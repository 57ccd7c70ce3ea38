// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioType, AudioRolloffMode) and UnityEngine.Audio.AudioMixerGroup:
// clips hold their samples, sources keep their settings and play state; nothing is heard.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };

        // Copies interleaved samples in, starting at the given sample frame.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > this.data.Length) return false;
            // Samples past the clip's end are dropped here, while Unity's SetData wraps them
            // around to the start of the clip.
            System.Array.Copy(data, 0, this.data, start, System.Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float endTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        /// <summary>
        /// This stub never advances time while the source plays, while in Unity time reports the
        /// playback position and moves with it.
        /// </summary>
        public float time { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Playing from Play until Stop; a clip that does not loop also ends when it has run its length.
        public bool isPlaying => playing && (loop || Time.time < endTime);

        public void Play()
        {
            playing = clip != null;
            float speed = Mathf.Abs(pitch) > 0.0001f ? Mathf.Abs(pitch) : 0.0001f;
            endTime = clip != null ? Time.time + Mathf.Max(0f, clip.length - time) / speed : 0f;
        }

        public void Stop()
        {
            playing = false;
            time = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            UnityHost.OneShots.Add(new UnityHost.OneShot { Source = this, Clip = clip, Volume = volume * volumeScale, Pitch = pitch });
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
