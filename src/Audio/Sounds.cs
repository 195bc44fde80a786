using UnityEngine;

namespace Sledding.Audio
{
    /// <summary>
    /// The runners' looping sounds, made in code (the mod ships no sound files): a bright hiss of
    /// runners on snow and a low, grainy scrape on everything else. Each clip is made once and
    /// shared by every sled.
    /// </summary>
    internal static class Sounds
    {
        public enum Id { Hiss, Scrape }

        private const int Rate = 22050;
        private const float Seconds = 2f;
        private static readonly AudioClip[] Clips = new AudioClip[2];

        /// <summary>
        /// A looping 3D source on <paramref name="host"/>, silent (volume 0, not playing) until the
        /// sled fades it in.
        /// </summary>
        public static AudioSource Loop(GameObject host, Id id)
        {
            AudioSource src = host.AddComponent<AudioSource>();
            src.clip = Clip(id);
            src.loop = true;
            src.playOnAwake = false;
            src.volume = 0f;
            src.pitch = 1f;
            src.spatialBlend = 1f;
            src.minDistance = 2f;
            src.maxDistance = 35f;
            // The game's effects mixer group, borrowed from a vanilla sound effect, so that the
            // game's effects volume applies too.
            GameObject sfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Visual.Effects.HardHit) : null;
            AudioSource game = sfx != null ? sfx.GetComponentInChildren<AudioSource>(true) : null;
            if (game != null) src.outputAudioMixerGroup = game.outputAudioMixerGroup;
            return src;
        }

        private static AudioClip Clip(Id id)
        {
            int i = (int)id;
            if (Clips[i] != null) return Clips[i];
            int n = (int)(Rate * Seconds), fade = Rate / 10;
            float[] raw = id == Id.Hiss ? Hiss(n + fade) : Scrape(n + fade);
            // The samples past the end fade into the start, so the loop has no click.
            float[] data = new float[n];
            float peak = 1e-4f;
            for (int k = 0; k < n; k++)
            {
                float s = raw[k];
                if (k < fade) s = Mathf.Lerp(raw[n + k], s, (float)k / fade);
                data[k] = s;
                peak = Mathf.Max(peak, Mathf.Abs(s));
            }
            for (int k = 0; k < n; k++) data[k] *= 0.8f / peak;
            AudioClip clip = AudioClip.Create("sled_" + id.ToString().ToLowerInvariant(), n, 1, Rate, false);
            clip.SetData(data, 0);
            return Clips[i] = clip;
        }

        /// <summary>White noise with the lows taken out, swelling gently four times a second.</summary>
        private static float[] Hiss(int n)
        {
            System.Random rnd = new System.Random(7);
            float[] d = new float[n];
            float prev = 0f, low = 0f;
            for (int k = 0; k < n; k++)
            {
                float w = (float)(rnd.NextDouble() * 2.0 - 1.0);
                float high = w - prev;               // first difference: a high-pass
                prev = w;
                low += (high - low) * 0.6f;          // soften the very top
                float t = (float)k / Rate;
                d[k] = low * (0.8f + 0.2f * Mathf.Sin(2f * Mathf.PI * 4f * t));
            }
            return d;
        }

        /// <summary>Dull rumbling noise with random grit ticks, wobbling seven times a second.</summary>
        private static float[] Scrape(int n)
        {
            System.Random rnd = new System.Random(11);
            float[] d = new float[n];
            float low = 0f, tick = 0f;
            for (int k = 0; k < n; k++)
            {
                float w = (float)(rnd.NextDouble() * 2.0 - 1.0);
                low += (w - low) * 0.08f;            // low-pass: the rumble
                if (rnd.NextDouble() < 0.004) tick = (float)(rnd.NextDouble() * 2.0 - 1.0);
                tick *= 0.93f;                       // a grain catching and letting go
                float t = (float)k / Rate;
                d[k] = (low * 2.5f + tick * 0.6f + w * 0.05f) * (0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 7f * t));
            }
            return d;
        }
    }
}
