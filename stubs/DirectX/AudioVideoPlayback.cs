// Stand-in for Managed DirectX 9 AudioVideoPlayback (Microsoft.DirectX.AudioVideoPlayback): the
// Audio class the game plays its music with. No sound is made. An Audio opens the named file
// (failing when it is missing), keeps its volume, and while playing its position advances with
// the clock. Only the members the game calls are present.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.DirectX.AudioVideoPlayback
{
    /// <summary>A music file.</summary>
    public class Audio
    {
        private const int MinVolume = -10000, MaxVolume = 0;

        private readonly Stopwatch clock = new Stopwatch();
        private double startPosition;   // seconds at the last Play or seek
        private int volume;

        /// <summary>Opens the file; throws FileNotFoundException when it is missing.</summary>
        public Audio(string fileName)
        {
            if (fileName == null) throw new ArgumentNullException("fileName");
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Audio file not found.", fileName);
            // Opened once, as the real player does, so unreadable files fail here too.
            using (File.OpenRead(fileName)) { }
        }

        /// <summary>Hundredths of a decibel, -10000 (silent) to 0 (full); values outside are clamped.</summary>
        public int Volume
        {
            get { return volume; }
            set { volume = Math.Max(MinVolume, Math.Min(MaxVolume, value)); }
        }

        /// <summary>Play position in seconds; it advances while playing.</summary>
        public double CurrentPosition
        {
            get { return startPosition + clock.Elapsed.TotalSeconds; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                startPosition = value;
                if (clock.IsRunning) clock.Restart();
                else clock.Reset();
            }
        }

        /// <summary>Starts or resumes playing from the current position.</summary>
        public void Play()
        {
            clock.Start();
        }

        /// <summary>Stops playing and rewinds to the start.</summary>
        public void Stop()
        {
            clock.Reset();
            startPosition = 0;
        }
    }
}

namespace Microsoft.DirectX.AudioVideoPlayback.Media
{
    /// <summary>
    /// Present only so that the namespace exists: src names it in using-alias directives
    /// (Logo.cs, ScreenPass.cs) without using any of its types.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}
