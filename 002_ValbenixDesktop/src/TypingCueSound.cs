using System.IO;
using System.Media;

namespace Valbenix.Desktop;

/// <summary>The very quiet tone played when someone starts typing in an open chat.</summary>
internal static class TypingCueSound
{
    private static readonly byte[] Wave = ToneSynth.Wave([(880, 0.06)], 0.08, 30, [1]);
    private static SoundPlayer? player;

    internal static void Play()
    {
        try
        {
            // One player is built on first use and reused for every cue; its stream wraps the
            // shared wave bytes.
            player ??= new SoundPlayer(new MemoryStream(Wave));
            player.Play();
        }
        catch (Exception error) when (error is InvalidOperationException or IOException) { }
    }
}
