// Stand-in for Managed DirectX 9 DirectSound (Microsoft.DirectX.DirectSound): the sound device
// and the secondary buffers the game plays its effects from. No audio device is opened and no
// sound is made. A buffer opens the named WAV file (failing when it is missing or not a WAV),
// takes its sample rate and length from the RIFF header, and keeps volume, pan, frequency, play
// position and play status; a buffer played without looping stops by itself once its data has
// run out at the current frequency. Only the members the game calls are present.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel
    {
        Normal = 1,
        Priority = 2,
        WritePrimary = 3,
    }

    [Flags]
    public enum BufferPlayFlags
    {
        Default = 0,
        Looping = 1,
    }

    /// <summary>Play status of a buffer.</summary>
    public struct BufferStatus
    {
        internal bool playing;
        internal bool looping;

        public bool Playing { get { return playing; } }
        public bool Looping { get { return looping; } }
    }

    /// <summary>The capabilities asked for when a buffer is created.</summary>
    public class BufferDescription
    {
        public bool ControlVolume { get; set; }
        public bool ControlPan { get; set; }
        public bool ControlFrequency { get; set; }
    }

    /// <summary>The sound device. It is bound to a window and plays nothing.</summary>
    public class Device
    {
        public Device()
        {
        }

        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
            if (owner == null) throw new ArgumentNullException("owner");
        }
    }

    /// <summary>A sound loaded from a WAV file.</summary>
    public class SecondaryBuffer : IDisposable
    {
        private const int MinVolume = -10000, MaxVolume = 0;
        private const int MinPan = -10000, MaxPan = 10000;
        private const int MinFrequency = 100, MaxFrequency = 200000;

        private readonly int sampleRate;   // from the file
        private readonly int blockAlign;   // bytes per sample frame
        private readonly int dataLength;   // bytes of sound data

        private int volume;
        private int pan;
        private int frequency;
        private bool playing;
        private bool looping;
        private double position;           // play cursor in bytes
        private readonly Stopwatch clock = new Stopwatch();
        private bool disposed;

        /// <summary>Loads the WAV file; throws FileNotFoundException when it is missing.</summary>
        public SecondaryBuffer(string fileName, BufferDescription description, Device device)
        {
            if (fileName == null) throw new ArgumentNullException("fileName");
            if (description == null) throw new ArgumentNullException("description");
            if (device == null) throw new ArgumentNullException("device");
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Sound file not found.", fileName);

            using (var reader = new BinaryReader(File.OpenRead(fileName)))
                ReadWaveHeader(reader, fileName, out sampleRate, out blockAlign, out dataLength);

            frequency = sampleRate;
        }

        /// <summary>Hundredths of a decibel, -10000 (silent) to 0 (full).</summary>
        public int Volume
        {
            get { CheckDisposed(); return volume; }
            set
            {
                CheckDisposed();
                if (value < MinVolume || value > MaxVolume) throw new ArgumentOutOfRangeException("value");
                volume = value;
            }
        }

        /// <summary>-10000 (left) to 10000 (right).</summary>
        public int Pan
        {
            get { CheckDisposed(); return pan; }
            set
            {
                CheckDisposed();
                if (value < MinPan || value > MaxPan) throw new ArgumentOutOfRangeException("value");
                pan = value;
            }
        }

        /// <summary>Samples per second, starting at the file's rate; 0 restores the file's rate.</summary>
        public int Frequency
        {
            get { CheckDisposed(); return frequency; }
            set
            {
                CheckDisposed();
                if (value != 0 && (value < MinFrequency || value > MaxFrequency))
                    throw new ArgumentOutOfRangeException("value");
                Advance();
                frequency = value == 0 ? sampleRate : value;
            }
        }

        public BufferStatus Status
        {
            get
            {
                CheckDisposed();
                Advance();
                return new BufferStatus { playing = playing, looping = playing && looping };
            }
        }

        public void Play(int priority, BufferPlayFlags flags)
        {
            CheckDisposed();
            Advance();
            looping = (flags & BufferPlayFlags.Looping) != 0;
            if (!playing)
            {
                playing = true;
                clock.Restart();
            }
            Advance();
        }

        public void Stop()
        {
            CheckDisposed();
            Advance();
            playing = false;
            clock.Reset();
        }

        /// <summary>Moves the play cursor to a byte offset in the sound data.</summary>
        public void SetCurrentPosition(int newPosition)
        {
            CheckDisposed();
            if (newPosition < 0) throw new ArgumentOutOfRangeException("newPosition");
            Advance();
            // Offsets past the end wrap into the data, so short placeholder sounds accept the
            // game's small random offsets.
            if (dataLength > 0) newPosition %= dataLength;
            else newPosition = 0;
            position = newPosition - newPosition % blockAlign;
        }

        public bool Disposed { get { return disposed; } }

        public void Dispose()
        {
            playing = false;
            clock.Reset();
            disposed = true;
        }

        /// <summary>Moves the play cursor by the time played since the last call.</summary>
        private void Advance()
        {
            if (!playing)
                return;
            double seconds = clock.Elapsed.TotalSeconds;
            clock.Restart();
            position += seconds * frequency * blockAlign;
            if (position < dataLength)
                return;
            if (looping && dataLength > 0)
            {
                position %= dataLength;
            }
            else
            {
                // A buffer played once stops at its end with the cursor back at the start.
                position = 0;
                playing = false;
                clock.Reset();
            }
        }

        private void CheckDisposed()
        {
            if (disposed) throw new ObjectDisposedException("SecondaryBuffer");
        }

        /// <summary>Reads the RIFF/WAVE header: the fmt chunk's rate and block size, and the data chunk's length.</summary>
        private static void ReadWaveHeader(BinaryReader reader, string fileName,
            out int sampleRate, out int blockAlign, out int dataLength)
        {
            sampleRate = 0;
            blockAlign = 0;
            dataLength = -1;
            try
            {
                if (Ascii(reader.ReadBytes(4)) != "RIFF") throw Bad(fileName);
                reader.ReadInt32();
                if (Ascii(reader.ReadBytes(4)) != "WAVE") throw Bad(fileName);

                Stream s = reader.BaseStream;
                while (s.Position + 8 <= s.Length && (sampleRate == 0 || dataLength < 0))
                {
                    string id = Ascii(reader.ReadBytes(4));
                    long size = reader.ReadUInt32();
                    long next = s.Position + size + (size & 1);
                    if (id == "fmt " && size >= 16)
                    {
                        reader.ReadInt16();                 // format tag
                        reader.ReadInt16();                 // channels
                        sampleRate = reader.ReadInt32();
                        reader.ReadInt32();                 // average bytes per second
                        blockAlign = reader.ReadInt16();
                    }
                    else if (id == "data")
                    {
                        dataLength = (int)Math.Min(size, s.Length - s.Position);
                    }
                    s.Position = Math.Min(next, s.Length);
                }
            }
            catch (EndOfStreamException)
            {
                throw Bad(fileName);
            }
            if (sampleRate <= 0 || blockAlign <= 0 || dataLength < 0) throw Bad(fileName);
        }

        private static string Ascii(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }

        private static Exception Bad(string fileName)
        {
            return new InvalidDataException("Not a valid WAV file: " + fileName);
        }
    }
}
