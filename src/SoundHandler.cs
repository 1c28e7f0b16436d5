/*
 * Loads, plays, fades and pans the game's sound samples through DirectSound, with each SoundType
 * value indexing a row of a shared static buffer table. Init must run first: it allocates the
 * table and the per-sound state arrays and creates the device, and LoadSound then fills each row
 * with numMultiples copies of one wave file. PlaySound and PlayLoopingSound start the copy at the
 * sound's current counter and then advance that counter round-robin. The volume, pan and frequency
 * methods act on whichever copy the counter points at. Volumes follow DirectSound's scale, where 0
 * is full and -10000 is silence, and isPlaying records whether the game treats a sound as audible.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;

namespace RollinCoaster
{
    /// <summary> Contains all sounds, the handling and playing of them. </summary>
    public static class SoundHandler
    {
        /// <summary> Contains each sample that can be played. </summary>
        public enum SoundType
        {
            snow = 0,
            marbleRoll = 1,
            speedWind = 2,
            bounce = 3,
            bounceRailing = 4,
            scrape = 5,
            sliding = 6,
            clickSelect = 7,
            clickMove = 8,
            win = 9,
            scoreCount = 10,
            splashLarge = 11,
            splashSmall = 12,
            rollingInWater = 13,
            underwaterAmbient = 14,
            revving = 15,
            energyUp = 16,
            starpickUp = 17,
            rumble1 = 18,
            heartbeat = 19,
            explosion = 20,
            impact = 21,
            startwind = 22,
            startfire = 23,
            startwater = 24,
            startearth = 25,
            nostart = 26,
            clickFail = 27,
            unlock = 28,
            fire = 29,
            water = 30,
            wind = 31,
            earth = 32,
            waterrev = 33,
            earthrev = 34,
            chargeup = 35,
            suction = 36,
            supertracting = 37,
            startsound = 38,
            introsound = 39,
            marbleRollOtherBall = 40,
            ticks = 41,
            woosh = 42
        }

        public static SoundType startElementSound;

        /// <summary> Number of different sounds. </summary>
        public static int numSounds = 43;

        public static Microsoft.DirectX.DirectSound.Device device = null;
        public static SecondaryBuffer[,] buffers = null;
        /// <summary>
        /// How many independent copies of each sound are loaded, indexed by SoundType value.
        /// Several copies let a sound overlap itself; for example bounce has 3 and clickMove has 2.
        /// Each entry must stay at most 10, the second dimension of buffers.
        /// </summary>
        public static int[] numMultiples = { 1,1,1,3,2,1,1,3,2,1,1,1,1,1,1,1,1,2,1,1,2,3,1,1,1,1,2,2,1,1,1,1,1,1,1, 1,1,1,1,1, 3,1, 1};
        /// <summary>
        /// Per sound, the copy index that the next play, volume, pan or frequency call will use; it
        /// stays in the range 0 to numMultiples minus 1.
        /// </summary>
        public static int[] soundCounters;
        /// <summary>
        /// Set by the play and fade-up calls, and cleared when a fade or volume call reaches -10000
        /// or when the sound is stopped. IsPlaying combines it with the buffer's own status.
        /// </summary>
        public static bool[] isPlaying;

        /// <summary> Returns true if the device is ok. </summary>
        public static bool IsInited()
        {
            // A failed device creation in Init leaves device null, so this reports false after
            // that failure.
            if (device == null) return false;
            return true;
        }

        /// <summary> Initiate the DirectSound. </summary>
        /// <param name="parent"> The parent control. </param>
        public static void Init(Control parent)
        {
            // The table is allocated only on the first call, so calling Init again keeps any
            // loaded buffers while still recreating the device below.
            if (buffers == null)
            {
                // Ten slots per sound are reserved, and StopAll scans all ten; only the first
                // numMultiples slots of each row are ever filled.
                buffers = new SecondaryBuffer[numSounds, 10];
                isPlaying = new bool[numSounds];
                for (int i = 0; i < numSounds; i++)
                {
                    for (int j = 0; j < 10; j++)
                    {
                        buffers[i, j] = null;
                    }
                    isPlaying[i] = false;
                }
            }
            try
            {   // Now create the device.
                device = new Microsoft.DirectX.DirectSound.Device();
                // Priority level ties the device to the parent window's focus.
                device.SetCooperativeLevel(parent, CooperativeLevel.Priority);
            }
            catch (Exception e)
            {
                // A failure is shown only in debug builds; otherwise the device stays null with no
                // message.
                if (GameSetup.DEBUG)
                    System.Windows.Forms.MessageBox.Show("Could not initilize sound device: " + e.Message);
            }

            // A length mismatch would give wrong copy counts or out-of-range indexes for later
            // sounds, so it is reported even outside debug builds.
            if (numMultiples.Length != numSounds)
            {
                MessageBox.Show("Error: numMultiples must be same length as number of sounds!");
            }
            soundCounters = new int[numSounds];
        }

        /// <summary> Lädt das angegeben Sound ins richtige Array </summary>
        public static void LoadSound(string filename, SoundType soundType)
        {
            int sound = (int)soundType;
            //Buffer Beschreibung - EigenschaftsMöglichkeiten
            BufferDescription sb = new BufferDescription();
            // Enabling volume, frequency and pan control is what allows the Volume, Fade, SetFreq
            // and SetBalance methods to set those properties on these buffers.
            sb.ControlVolume = true;
            sb.ControlFrequency = true;
            sb.ControlPan = true;
            try
            {   //Load the wav into a secondary sound buffer
                // Each copy is a separate buffer read from the same file, so copies can play at
                // the same time.
                for (int i = 0; i < numMultiples[sound]; i++)
                {
                    // Reloading a sound disposes of the buffer that was in the slot before
                    // replacing it.
                    if (buffers[sound, i] != null)
                        buffers[sound, i].Dispose();
                    buffers[sound, i] = null;
                    buffers[sound, i] = new SecondaryBuffer(
                    GameSetup.executablePath + @"/" + GameSetup.audioPath + @"/" + filename, sb, device);
                }
            }
            catch (Exception e)
            {
                // If a load throws partway through, the copies after the failed one stay null.
                if (GameSetup.DEBUG)
                    System.Windows.Forms.MessageBox.Show("Error loading sound " + GameSetup.executablePath + @"/"
                        + GameSetup.audioPath + @"/" + filename + ": " + e.Message);
            }
        }

        public static int GetNumMultiples(SoundType soundType)
        {
            int sound = (int)soundType;
            return numMultiples[sound];
        }

        /// <summary>
        /// Values above the last copy index are clamped; for example with 3 copies a counter of 5
        /// becomes 2.
        /// </summary>
        public static void SetSoundcounter(SoundType soundType, int counter)
        {
            int sound = (int)soundType;
            if (counter >= numMultiples[sound] - 1)
                counter = numMultiples[sound] - 1;
            soundCounters[sound] = counter;
        }

        /// <summary> Play the sound. </summary>
        public static void PlaySound(SoundType soundType)
        {
            int sound = (int)soundType;
            // Only the first copy is checked, so a sound whose load failed does nothing here.
            if (buffers[sound, 0] == null) return;
            BufferPlayFlags bpf = 0;
            try
            {
                // Rewinding to 0 makes a copy that is still playing restart from the beginning.
                buffers[sound, soundCounters[sound]].SetCurrentPosition(0);
                buffers[sound, soundCounters[sound]].Play(0, bpf); //0 default priority                
            }
            catch
            {
                //catch problems of multiple usages
            }
            // Advancing after play means the next call uses the next copy: with bounce's 3 copies,
            // calls go 0, 1, 2, 0. Later volume or pan calls therefore address the next copy; with
            // a single copy the index stays 0.
            soundCounters[sound]++;
            if (soundCounters[sound] >= numMultiples[sound]) soundCounters[sound] = 0;
            isPlaying[sound] = true;
        }

        /// <summary> Moves the play position of the sound to a random point near the start. </summary>
        public static void AddRandomToPlayPosition(SoundType soundType, Random rand)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            // Jumps to a random offset from 0 to 999 in the current copy so repeated plays do not
            // all start at the same point.
            buffers[sound, soundCounters[sound]].SetCurrentPosition(rand.Next(1000));
        }

        
        /// <summary>
        /// Rewinds a specific copy chosen by the caller rather than the current counter.
        /// </summary>
        public static void PlayPositionZero(SoundType soundType, int soundCounter)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounter] == null) return;
            buffers[sound, soundCounter].SetCurrentPosition(0);
        }

        public static void PlayLoopingSound(SoundType soundType)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            BufferPlayFlags bpf = BufferPlayFlags.Looping;
            // All copies are muted before the loop starts, so a looping sound starts silent until
            // a Volume or Fade call raises it.
            Silent(soundType);
            buffers[sound, soundCounters[sound]].Play(0, bpf); //0 default priority
            soundCounters[sound]++;
            if (soundCounters[sound] >= numMultiples[sound]) soundCounters[sound] = 0;
            isPlaying[sound] = true;
        }

        public static void SetFreq(SoundType soundType, int f)
        {
            int sound = (int)soundType;
            // Clamps to DirectSound's allowed buffer frequency range of 100 to 200000 Hz.
            if (f < 100) f = 100;
            if (f > 200000) f = 200000;
            if (buffers[sound, soundCounters[sound]] == null) return;
            buffers[sound, soundCounters[sound]].Frequency = f;
        }

        public static void Silent(SoundType soundType)
        {
            int sound = (int)soundType;
            for (int i = 0; i < numMultiples[sound]; i++)
            {
                // Stops at the first null copy, so copies after a missing one are left at their
                // volume.
                if (buffers[sound, i] == null) return;
                buffers[sound, i].Volume = (int)(-10000f);
            }
        }

        public static void FadeAway(SoundType soundType, float dt)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            // Lowers the volume by 10000 units per second of dt, so a sound at full volume reaches
            // silence in about one second.
            int newVol = buffers[sound, soundCounters[sound]].Volume - (int)(10000f * dt);
            if (newVol < -10000)
            {
                newVol = -10000;
                isPlaying[sound] = false;
            }
            buffers[sound, soundCounters[sound]].Volume = newVol;
        }

        public static void FadeAway(SoundType soundType, float dt, float perSec)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            // Same as the one-second fade, but with the caller choosing the units per second.
            int newVol = buffers[sound, soundCounters[sound]].Volume - (int)(perSec * dt);
            if (newVol < -10000)
            {
                newVol = -10000;
                isPlaying[sound] = false;
            }
            buffers[sound, soundCounters[sound]].Volume = newVol;
        }

        public static void FadeDown(SoundType soundType, int toVolume, float dt)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            // Maps a 0 to 100 level, scaled by the volume setting, to DirectSound units as minus
            // 10 to the power of (100 minus level) divided by 25. Level 100 gives -1, 50 gives
            // -100 and 0 gives -10000.
            int endValue = (int)(-FMath.Pow(10f, (100f - toVolume * (GameSetup.volumeSFX * 0.01f)) / 25f));
            // Steps down 50000 units per second and stops at the target level, so it never goes
            // below it.
            int newVol = buffers[sound, soundCounters[sound]].Volume - (int)(50000f * dt);
            if (newVol < endValue) newVol = endValue; //preventing the sound from going to far
            if (newVol > 0) newVol = 0;
            buffers[sound, soundCounters[sound]].Volume = newVol;
        }

        public static void FadeUp(SoundType soundType, int toVolume, float dt)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            int endValue = (int)(-FMath.Pow(10f, (100f - toVolume * (GameSetup.volumeSFX * 0.01f)) / 25f));
            // Steps up 50000 units per second, capped at the target level and floored at silence.
            int newVol = buffers[sound, soundCounters[sound]].Volume + (int)(50000f * dt);
            if (newVol > endValue) newVol = endValue; //preventing the sound from going to far
            if (newVol < -10000) newVol = -10000;
            buffers[sound, soundCounters[sound]].Volume = newVol;
            isPlaying[sound] = true;
        }

        /// <summary> Changes volume towards given value. 100 = max volume. </summary>
        public static void FadeTo(SoundType soundType, float toVolume, float dt)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            //Logarithmic version:
            int currVol = buffers[sound, soundCounters[sound]].Volume;
            // Same level-to-volume curve as FadeDown; at full settings a toVolume of 100 gives -1
            // and 0 gives -10000.
            int newVol = (int)(-FMath.Pow(10f, (100f - toVolume * (GameSetup.volumeSFX * 0.01f)) / 25f));
            float fade = 10000f * dt;
            int dist;
            // The step is limited to 40 percent of the remaining distance, so the volume eases
            // toward the target instead of overshooting.
            dist = (int)FMath.Ceil((newVol - currVol) * 0.4f);

            if (dist > 0)
            {
                // Trace with dt 0.016: fade is 160. From -100 toward -1, dist is ceil(39.6) = 40,
                // so the step is 40 and the volume becomes -60. From -10000, dist is 4000, so the
                // 160 cap applies.
                if (fade > dist) fade = dist;
            }
            else
            {
                // When going down, both values are negative and the step is the larger of -fade
                // and dist, which is the smaller step in size.
                fade = -fade;
                if (fade < dist) fade = dist;
            }
            newVol = currVol + (int)FMath.Ceil(fade);
            // Capped at -1 rather than 0, matching the top of the level curve.
            if (newVol > -1) newVol = -1;
            if (newVol < -10000) 
            { 
                newVol = -10000; 
            }
            
            // Changes of 1 unit or less are skipped, so the volume is not rewritten every frame
            // once it has settled.
            if (Math.Abs(newVol - currVol) > 1)
                buffers[sound, soundCounters[sound]].Volume = newVol;
            isPlaying[sound] = true;
        }

        /// <summary> Set play volume of sound to current config-value. </summary>
        public static void Volume(SoundType soundType)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            // At a setting of 100 this gives -1, then the extra -500 below lowers it 5 dB to -501.
            int volume = (int)(-FMath.Pow(10f, (100f - GameSetup.volumeSFX) / 25f));
            volume -= 500;
            if (volume < -10000) volume = -10000;
            buffers[sound, soundCounters[sound]].Volume = volume;
        }

        /// <summary> Set balance from - to +. </summary>
        public static void SetBalance(SoundType soundType, float balance)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            if (balance > 1f) balance = 1f;
            if (balance < -1f) balance = -1f;
            // Maps -1 to 1 onto DirectSound pan units, -10000 for full left to 10000 for full
            // right.
            buffers[sound, soundCounters[sound]].Pan = (int)(balance * 10000f);
        }

        /// <summary> Set volume 0 - 100 </summary>
        public static void Volume(SoundType soundType, float volume)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            // The same level curve as FadeTo, applied at once with no fade.
            int v = (int)(-FMath.Pow(10f, (100f - volume * (GameSetup.volumeSFX * 0.01f)) / 25f));
            if (v > -1) v = -1;
            if (v < -10000) 
            { 
                v = -10000;
                isPlaying[sound] = false;
            }

            buffers[sound, soundCounters[sound]].Volume = v;
        }

        /// <summary> Stop playing the sound. </summary>
        public static void Stop(SoundType soundType)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return;
            // Stops every copy of the sound, not just the current one.
            for (int i = 0; i < numMultiples[sound]; i++)
                buffers[sound, i].Stop();
            isPlaying[sound] = false;
        }

        public static void StopAll()
        {
            for (int i = 0; i < numSounds; i++)
            {
                // Scans all 10 slots of every sound, skipping empty ones.
                for (int j = 0; j < 10; j++)
                {
                    if (buffers[i, j] != null)
                    {
                        buffers[i, j].Stop();
                        isPlaying[i] = false;
                    }
                }
            }
        }

        /// <summary> True, if the sound is playing. </summary>
        public static bool IsPlaying(SoundType soundType)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounters[sound]] == null) return false;
            // Returns false for a copy that is still looping but was faded to silence, because the
            // fade clears the flag.
            return (buffers[sound, soundCounters[sound]].Status.Playing && isPlaying[sound]);
        }

        /// <summary>
        /// Checks one chosen copy's status only, ignoring the isPlaying flag.
        /// </summary>
        public static bool IsPlaying(SoundType soundType, int soundCounterNum)
        {
            int sound = (int)soundType;
            if (buffers[sound, soundCounterNum] == null) return false;
            return buffers[sound, soundCounterNum].Status.Playing;
        }

        /// <summary> Lädt alle Musikgeschichten. </summary>
        public static void LoadAllSounds()
        {
            // Each call loads a file into the row for its SoundType, creating as many copies as
            // numMultiples lists.
            LoadSound("snow4.wav", SoundType.snow);
            LoadSound("rollin2_1.wav", SoundType.marbleRoll);
            LoadSound("wind4.wav", SoundType.speedWind);
            LoadSound("hit2.wav", SoundType.bounce);
            LoadSound("scrape3.wav", SoundType.scrape);
            LoadSound("bounce_railing4.wav", SoundType.bounceRailing);
            LoadSound("sliding2.wav", SoundType.sliding);
            LoadSound("click3.wav", SoundType.clickSelect);
            LoadSound("click2.wav", SoundType.clickMove);
            LoadSound("clickLocked.wav", SoundType.clickFail);
            LoadSound("tjingkling.wav", SoundType.scoreCount);
            LoadSound("splash1.wav", SoundType.splashLarge);
            LoadSound("splash2.wav", SoundType.splashSmall);
            LoadSound("rollingwater2.wav", SoundType.rollingInWater);
            LoadSound("underwater4.wav", SoundType.underwaterAmbient);
            LoadSound("energypickup4.wav", SoundType.energyUp);
            LoadSound("starpickup6.wav", SoundType.starpickUp);
            LoadSound("heart1.wav", SoundType.heartbeat);
            LoadSound("explosion3.wav", SoundType.explosion);
            LoadSound("impact6.wav", SoundType.impact);
            LoadSound("windstart1.wav", SoundType.startwind);
            LoadSound("firestart.wav", SoundType.startfire);
            LoadSound("waterstart1.wav", SoundType.startwater);
            LoadSound("earthstart1.wav", SoundType.startearth);
            LoadSound("nostart4.wav", SoundType.nostart);
            LoadSound("unlock2.wav", SoundType.unlock);
            LoadSound("fire2.wav", SoundType.fire);
            LoadSound("water.wav", SoundType.water);
            LoadSound("wind.wav", SoundType.wind);
            LoadSound("earth2.wav", SoundType.earth);
            LoadSound("waterrev.wav", SoundType.waterrev);
            LoadSound("earthrev.wav", SoundType.earthrev);
            LoadSound("chargeup3secs.wav", SoundType.chargeup);
            LoadSound("suction.wav", SoundType.suction);
            LoadSound("supertracting.wav", SoundType.supertracting);
            LoadSound("startsound.wav", SoundType.startsound);
            LoadSound("introsound4.wav", SoundType.introsound);
            LoadSound("rollinOtherBall2.wav", SoundType.marbleRollOtherBall);
            LoadSound("ticks1.wav", SoundType.ticks);
            LoadSound("woosh1.wav", SoundType.woosh);
        }
    }
}
