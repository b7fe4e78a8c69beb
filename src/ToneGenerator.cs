/*
 * Builds short mono Unity AudioClips in memory from generated samples: a steady sine tone, a sine
 * whose pitch glides linearly between two frequencies, and a burst of smoothed random noise. Each
 * method sizes a float buffer as sample rate times duration and fills it one sample at a time,
 * shaping the waveform with an amplitude envelope. It then copies the buffer into the clip with
 * SetData. The two sine methods share a short fade in and out, while the noise burst uses an
 * attack, hold and decay envelope. No state is kept between calls.
 */
using System;
using UnityEngine;

public static class ToneGenerator
{
    public static AudioClip CreateTone(string clipName, float frequency, float duration, float volume = 0.5f, int sampleRate = 44100)
    {
        // The count is rounded to the nearest sample and kept at least 1, so a zero or negative
        // duration still gives a one-sample clip. For example, 44100 * 0.2 gives 8820 samples.
        int sampleCount = Mathf.Max(1, Mathf.RoundToInt(sampleRate * duration));
        AudioClip clip = AudioClip.Create(clipName, sampleCount, 1, sampleRate, false);
        float[] samples = new float[sampleCount];
        // The fade lasts 10 ms (441 samples at 44100 Hz) but never more than a quarter of the
        // clip. A 0.02 s tone has 882 samples, so it fades over 220.5 instead.
        float fadeSamples = Mathf.Min(sampleCount / 4.0f, sampleRate * 0.01f);

        for (int i = 0; i < sampleCount; i++)
        {
            float time = i / (float)sampleRate;
            float sample = Mathf.Sin(2.0f * Mathf.PI * frequency * time) * volume;

            if (i < fadeSamples)
            {
                // The fade-in ramps from exactly 0 at the first sample, which avoids a click at
                // the start.
                sample *= i / fadeSamples;
            }
            else if (i > sampleCount - fadeSamples)
            {
                // The fade-out factor falls towards 1/fadeSamples on the last sample. With 8820
                // samples and a 441-sample fade, i = 8819 gives 1/441.
                sample *= (sampleCount - i) / fadeSamples;
            }

            samples[i] = sample;
        }

        clip.SetData(samples, 0);
        return clip;
    }

    public static AudioClip CreateSweptTone(string clipName, float startFrequency, float endFrequency, float duration, float volume = 0.5f, int sampleRate = 44100)
    {
        int sampleCount = Mathf.Max(1, Mathf.RoundToInt(sampleRate * duration));
        AudioClip clip = AudioClip.Create(clipName, sampleCount, 1, sampleRate, false);
        float[] samples = new float[sampleCount];
        float fadeSamples = Mathf.Min(sampleCount / 4.0f, sampleRate * 0.01f);
        double phase = 0.0;

        for (int i = 0; i < sampleCount; i++)
        {
            // Progress reaches (n-1)/n on the last sample, so the glide comes close to
            // endFrequency without quite reaching it.
            float progress = i / (float)sampleCount;
            float frequency = Mathf.Lerp(startFrequency, endFrequency, progress);
            // The phase is accumulated per sample because the frequency changes as it goes.
            // Feeding a varying frequency into sin(2*pi*f*t) would warp the glide. A double keeps
            // the running sum's rounding error small.
            phase += 2.0 * Mathf.PI * frequency / sampleRate;
            float sample = (float)Math.Sin(phase) * volume;

            if (i < fadeSamples)
            {
                sample *= i / fadeSamples;
            }
            else if (i > sampleCount - fadeSamples)
            {
                sample *= (sampleCount - i) / fadeSamples;
            }

            samples[i] = sample;
        }

        clip.SetData(samples, 0);
        return clip;
    }

    public static AudioClip CreateNoiseBurst(string clipName, float duration, float volume = 0.3f, float smoothing = 0.35f, int sampleRate = 44100)
    {
        int sampleCount = Mathf.Max(1, Mathf.RoundToInt(sampleRate * duration));
        AudioClip clip = AudioClip.Create(clipName, sampleCount, 1, sampleRate, false);
        float[] samples = new float[sampleCount];
        float previous = 0.0f;
        // Attack ends at 15% of the clip and hold ends at 35%. The remaining 65% decays linearly
        // to near zero.
        float attackSamples = sampleCount * 0.15f;
        float holdSamples = sampleCount * 0.35f;

        for (int i = 0; i < sampleCount; i++)
        {
            // UnityEngine.Random draws from Unity's global random state, so each call gives
            // different noise.
            float randomSample = UnityEngine.Random.Range(-1.0f, 1.0f);
            // This is a one-pole low-pass filter: each output moves a fraction `smoothing` of the
            // way toward the new random value. A smoothing of 1 gives raw noise, smaller values
            // give a duller sound, and 0 gives silence.
            previous = previous + smoothing * (randomSample - previous);

            float envelope;
            if (i < attackSamples)
            {
                envelope = i / attackSamples;
            }
            else if (i < holdSamples)
            {
                envelope = 1.0f;
            }
            else
            {
                float decayProgress = (i - holdSamples) / (sampleCount - holdSamples);
                envelope = 1.0f - decayProgress;
            }

            samples[i] = previous * volume * envelope;
        }

        clip.SetData(samples, 0);
        return clip;
    }
}
