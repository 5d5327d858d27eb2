/*
 * Synthesizes WAV tones in memory and plays them. A catch celebration sets a flag that stops and
 * silences message sounds until the celebration ends or fails to start. Each class guards its
 * player with its own lock. The celebration calls into the message sound while holding its lock,
 * and the message sound never calls back.
 */
using System.IO;
using System.Media;

namespace Valbenix.Desktop;

/// <summary>Builds the short tones Kine plays: 16-bit mono PCM, synthesized so no sound files ship with the app.</summary>
internal static class ToneSynth
{
    /// <summary>
    /// Samples per second. At 16-bit mono each sample is two bytes, so the header's byte rate is
    /// Rate * 2 and its block align is 2.
    /// </summary>
    private const int Rate = 22050;

    /// <summary>Each note is (frequency in Hz, length in seconds); harmonics colour the timbre, decay shapes it.</summary>
    internal static byte[] Wave(IEnumerable<(double Frequency, double Seconds)> notes, double volume, double decay, double[] harmonics)
    {
        var samples = new List<short>();
        foreach (var (frequency, seconds) in notes)
        {
            // Each note restarts at t = 0, so envelope and decay apply per note. For example, 0.12
            // s gives 2646 samples.
            int count = (int)(Rate * seconds);
            for (int i = 0; i < count; i++)
            {
                double t = (double)i / Rate, value = 0;
                for (int h = 0; h < harmonics.Length; h++) value += harmonics[h] * Math.Sin(2 * Math.PI * frequency * (h + 1) * t);
                // Gain rises linearly over the first 8 ms of each note and falls to zero over its
                // last 20 ms.
                double attack = Math.Min(1, t / 0.008), release = Math.Min(1, (seconds - t) / 0.02);
                // Volume is clamped to 0..1 and scaled by 0.6. Samples still beyond the 16-bit
                // range are clipped by the clamp below rather than wrapped.
                value *= Math.Exp(-decay * t) * attack * Math.Max(0, release) * Math.Clamp(volume, 0, 1) * 0.6;
                samples.Add((short)Math.Clamp(value * short.MaxValue, short.MinValue, short.MaxValue));
            }
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
        {
            // This is a 44-byte PCM WAV header: the RIFF size is 36 plus the data bytes, and a
            // 16-byte fmt chunk follows with format 1 and one channel.
            writer.Write("RIFF"u8); writer.Write(36 + samples.Count * 2); writer.Write("WAVE"u8);
            writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            writer.Write(Rate); writer.Write(Rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(samples.Count * 2);
            foreach (var sample in samples) writer.Write(sample);
        }
        return stream.ToArray();
    }
}

/// <summary>The notification sound of an incoming message. It stays silent while the catch celebration plays.</summary>
internal static class IncomingMessageSound
{
    private static readonly object Gate = new();
    private static SoundPlayer? player;
    private static bool celebrating;

    internal static bool TryPlay(string id, bool manualPreview = false)
    {
        // An unknown id falls back to the first option's sound.
        var index = Array.FindIndex(NotificationSoundOptions.All, option => option.Id == id);
        if (index < 0) index = 0;
        lock (Gate)
        {
            if (celebrating && !manualPreview) return false;
            // Every sound is a short two-note figure with its own pitch, interval and timbre.
            double root = 440 * Math.Pow(2, (index % 10 - 3) / 12.0) * (index < 10 ? 1 : 1.5);
            double interval = Math.Pow(2, (3 + index % 5) / 12.0);
            double[] timbre = (index % 4) switch { 0 => [1, 0.3], 1 => [1, 0.5, 0.25], 2 => [1], _ => [1, 0, 0.35] };
            var wave = ToneSynth.Wave([(root, 0.12), (root * interval, 0.22)], 0.8, 6 + index % 3 * 3, timbre);
            try
            {
                // The previous sound is stopped first, so a burst of messages plays only the
                // newest.
                player?.Stop();
                player = new SoundPlayer(new MemoryStream(wave));
                player.Play();
                return true;
            }
            catch (Exception error) when (error is InvalidOperationException or IOException) { return false; }
        }
    }

    internal static void StopForCelebration()
    {
        lock (Gate) { player?.Stop(); player = null; }
    }

    internal static void SetCelebrating(bool value)
    {
        lock (Gate)
        {
            celebrating = value;
            if (value) { player?.Stop(); player = null; }
        }
    }
}

/// <summary>The celebration music of a Pokémon joining the collection; a first Pokémon gets the longer fanfare.</summary>
internal static class CatchCelebrationSound
{
    private static readonly object Gate = new();
    private static SoundPlayer? player;
    private static Playback? current;

    internal static IDisposable? Play(bool first, double volume)
    {
        (double, double)[] fanfare = first
            ? [(523.25, 0.16), (659.25, 0.16), (783.99, 0.16), (1046.5, 0.32), (783.99, 0.16), (1046.5, 0.6)]
            : [(659.25, 0.14), (783.99, 0.14), (1046.5, 0.42)];
        var wave = ToneSynth.Wave(fanfare, volume, 1.5, [1, 0.4, 0.2]);
        lock (Gate)
        {
            StopLocked();
            try
            {
                // Setting the flag also stops any message sound already playing before the fanfare
                // starts.
                IncomingMessageSound.SetCelebrating(true);
                player = new SoundPlayer(new MemoryStream(wave));
                player.Play();
                return current = new Playback();
            }
            catch (Exception error) when (error is InvalidOperationException or IOException)
            {
                // On failure the flag is cleared again, so message sounds are not left silenced.
                StopLocked();
                return null;
            }
        }
    }

    internal static void Stop()
    {
        lock (Gate) StopLocked();
    }

    private static void StopLocked()
    {
        player?.Stop();
        player = null;
        current = null;
        IncomingMessageSound.SetCelebrating(false);
    }

    private sealed class Playback : IDisposable
    {
        public void Dispose()
        {
            // Only the handle of the current celebration stops playback; disposing a handle from
            // an earlier play does nothing.
            lock (Gate) if (ReferenceEquals(current, this)) StopLocked();
        }
    }
}
