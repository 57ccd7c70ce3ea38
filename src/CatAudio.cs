using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PeakCats;

// One-shot voice sounds go through PlayOneShot, so a new noise never cuts the last one off.
// The purr is a separate looping source.
internal class CatAudio : MonoBehaviour
{
    /// <summary>
    /// Shared by every cat. LoadAll fills it and Pick reads it, keyed by the part of the file name
    /// before the first underscore.
    /// </summary>
    private static readonly Dictionary<string, List<AudioClip>> s_clips = new Dictionary<string, List<AudioClip>>();
    private AudioSource voice;
    private AudioSource purr;
    private CatBrain brain;

    private bool nearFire;
    private float nextFireCheck;
    private float purrVol;

    public static void LoadAll(string pluginDir)
    {
        string dir = Path.Combine(pluginDir, "sounds");
        if (!Directory.Exists(dir))
        {
            Plugin.Log.LogWarning($"No sounds folder at {dir}");
            return;
        }
        int n = 0;
        foreach (var file in Directory.GetFiles(dir))
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".wav" ? AudioType.WAV : AudioType.UNKNOWN;
            // Files with any other extension are skipped without a warning.
            if (type == AudioType.UNKNOWN) continue;
            var clip = LoadClip(file, type);
            if (clip == null) continue;
            // File name is "<kind>_<variant>", so every variant of a kind lands in the same bucket.
            string kind = Path.GetFileNameWithoutExtension(file).Split('_')[0];
            if (!s_clips.TryGetValue(kind, out var list)) s_clips[kind] = list = new List<AudioClip>();
            list.Add(clip);
            n++;
        }
        Plugin.Log.LogInfo($"Loaded {n} cat sounds ({string.Join(", ", s_clips.Keys)}).");
    }

    private static AudioClip LoadClip(string path, AudioType type)
    {
        // Only 16-bit PCM WAV is decoded here.
        if (type != AudioType.WAV)
        {
            Plugin.Log.LogWarning($"Only .wav is supported: {path}");
            return null;
        }
        try
        {
            byte[] b = File.ReadAllBytes(path);
            // Defaults are mono 44.1k, but the chunks are walked rather than assuming
            // a canonical 44-byte header.
            int channels = 1, sampleRate = 44100, bits = 16, dataOffset = -1, dataLen = 0;
            // Chunk walking starts at 12, past the RIFF size and "WAVE" tag. The bound makes sure
            // each 8-byte chunk header fits in the file.
            for (int i = 12; i + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, i, 4);
                int size = System.BitConverter.ToInt32(b, i + 4);
                if (id == "fmt ")
                {
                    // These offsets are relative to the chunk header: channels at body+2, sample
                    // rate at body+4, bits per sample at body+14, as the WAV format lays them out.
                    channels = System.BitConverter.ToInt16(b, i + 10);
                    sampleRate = System.BitConverter.ToInt32(b, i + 12);
                    bits = System.BitConverter.ToInt16(b, i + 22);
                }
                else if (id == "data")
                {
                    dataOffset = i + 8;
                    // Clamped to the bytes actually present, so a truncated file reads short
                    // instead of past its end.
                    dataLen = System.Math.Min(size, b.Length - dataOffset);
                    break;
                }
                // Chunks are padded to an even length. A 17-byte chunk advances i by 8 + 17 + 1 =
                // 26.
                i += 8 + size + (size & 1);
            }
            if (dataOffset < 0 || bits != 16) { Plugin.Log.LogWarning($"Unsupported wav {path}"); return null; }
            // Two bytes per 16-bit sample, counted across all channels interleaved. An odd
            // trailing byte is dropped.
            int samples = dataLen / 2;
            var f = new float[samples];
            for (int i = 0; i < samples; i++) f[i] = System.BitConverter.ToInt16(b, dataOffset + i * 2) / 32768f;
            // The clip length is in frames per channel: 88200 stereo samples give 44100 frames,
            // one second at 44.1 kHz.
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples / channels, channels, sampleRate, false);
            clip.SetData(f, 0);
            return clip;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't load {path}: {e.Message}");
            return null;
        }
    }

    private static AudioClip Pick(string kind, byte variant)
    {
        if (!s_clips.TryGetValue(kind, out var list) || list.Count == 0) return null;
        // The same variant byte picks the same clip on every client. With 3 clips, variant 200
        // gives index 2.
        return list[variant % list.Count];
    }

    private void Awake()
    {
        brain = GetComponent<CatBrain>();
        voice = MakeSource(false);
        purr = MakeSource(true);
    }

    //Two sources because a loop and a one-shot have opposite needs.
    private AudioSource MakeSource(bool loop)
    {
        var s = gameObject.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.loop = loop;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Logarithmic;
        //a meow carries across the room; a purr only reaches someone a step or two away.
        s.minDistance = loop ? 0.6f : 1.5f;
        s.maxDistance = loop ? 8f : 30f;
        s.dopplerLevel = 0f;
        //Route through the game's SFX mixer group.
        if (SFX_Player.instance != null) s.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        return s;
    }

    //The variant picks one of the clips that share a kind and nudges the pitch slightly,
    //so repeats are less obvious.
    public void PlayVoice(CatSound s, byte variant)
    {
        if (voice == null) return;
        // The mixer group is retried here because SFX_Player may not have existed yet when Awake
        // made the sources.
        if (voice.outputAudioMixerGroup == null && SFX_Player.instance != null)
        {
            voice.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
            purr.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        }

        string kind;
        float vol = 1f, pitch = 1f;
        switch (s)
        {
            case CatSound.Chirp: kind = "chirp"; break;
            case CatSound.Trill: kind = "chirp"; pitch = 1.08f; break;
            case CatSound.SleepyMrrp: kind = "sleepy"; vol = 0.55f; break;
            case CatSound.Yawn: kind = "yawn"; break;
            case CatSound.Surprised: kind = "surprised"; vol = 1.1f; break;
            //left behind: the plain meow, louder and a fraction higher.
            case CatSound.LeftBehind: kind = "meow"; vol = 1.3f; pitch = 1.05f; break;
            //hungry: the plain meow, a little lower.
            case CatSound.Hungry: kind = "meow"; pitch = 0.95f; break;
            default: kind = "meow"; break;
        }
        // A kind with no clips falls back to meow. Nothing plays only when there are no meow clips
        // either.
        var c = Pick(kind, variant) ?? Pick("meow", variant);
        if (c == null) return;

        //A kitten is noticeably higher than a cat, and settles down as he grows up.
        float growth = brain != null ? brain.Type.Pitch * Mathf.Lerp(1.22f, 1f, brain.age) : 1f;
        // variant % 11 is 0..10, giving 0.95..1.05. Variant 200 gives 2, so 0.97.
        voice.pitch = pitch * growth * (0.95f + (variant % 11) * 0.01f);
        // vol can reach 1.3, so the product is capped at full volume.
        voice.PlayOneShot(c, Mathf.Clamp01(vol * Plugin.Volume.Value));
    }

    private void Update()
    {
        if (brain == null || purr == null) return;
        if (Time.time > nextFireCheck)        //checked every two seconds rather than every frame
        {
            nextFireCheck = Time.time + 2f;
            // The fire purr only counts while the cat is asleep on the ground within 3 units of a
            // lit fire.
            nearFire = brain.sleeping && brain.item.itemState == ItemState.Ground && CatBrain.NearestLitFire(transform.position, 3f) != null;
        }
        // Petting wins over a held nap, which wins over a fire nap.
        float target = brain.petting ? 0.9f : brain.sleeping && brain.item.itemState == ItemState.Held ? 0.35f : nearFire ? 0.25f : 0f;
        // The volume fades at 0.8 per second, so going from silent to 0.9 takes about 1.1 s.
        purrVol = Mathf.MoveTowards(purrVol, target, Time.deltaTime * 0.8f);
        if (purrVol > 0.001f)
        {
            if (!purr.isPlaying)
            {
                purr.clip = Pick("purr", (byte)Random.Range(0, 255));
                // With no purr clips this returns every frame and nothing plays.
                if (purr.clip == null) return;
                // The purr starts at a random point that leaves at least a second before the end.
                // A clip shorter than a second starts at 0.
                purr.time = Random.Range(0f, Mathf.Max(0f, purr.clip.length - 1f));
                purr.Play();
            }
            purr.volume = purrVol * Plugin.Volume.Value;
        }
        else if (purr.isPlaying) purr.Stop();
    }
}
