/*
 * Tests SoundHandler effects, the engine's music and JoystickHandler against the shared Rig
 * engine. The constructor puts Rig.Counter into the engine's private counter field, unpauses the
 * engine, and sets StandInJoystick to attached with force feedback. Dispose stops all sounds,
 * resets StandInJoystick, restores the seven GameSetup options copied in the field initializers
 * and sets Counter.dt back to zero. Sound tests read the buffers straight from S.buffers by type
 * and copy, and music tests read the engine's private ourAudio field.
 */
using System;
using System.Threading;
using Microsoft.DirectX.AudioVideoPlayback;
using Microsoft.DirectX.DirectInput;
using Xunit;
using S = RollinCoaster.SoundHandler;

namespace RollinCoaster.Tests
{
    [Collection("GameStatics")]
    public class SoundJoystickTests : IDisposable
    {
        readonly int volumeSFX = GameSetup.volumeSFX, volumeMusic = GameSetup.volumeMusic, ffGain = GameSetup.FFGain;
        readonly bool isMusic = GameSetup.isMusic, isUseJoystick = GameSetup.isUseJoystick,
            isWantJoystick = GameSetup.isWantJoystick, isUseFF = GameSetup.isUseForceFeedback;

        public SoundJoystickTests()
        {
            Rig.Set(Rig.Engine, "counter", Rig.Counter);   // SoundHandler is set up by the rig as InitFirstStart does
            Rig.Engine.pause = false;                        // the hidden test window counts as minimised
            // Every test starts from a reset joystick that is attached and reports force feedback;
            // tests that need a different setup change it afterwards.
            StandInJoystick.Reset();
            StandInJoystick.Attached = true;
            StandInJoystick.ForceFeedback = true;
        }

        public void Dispose()
        {
            S.StopAll();
            StandInJoystick.Reset();
            // Force feedback is turned back on after the reset because
            // ControllerWithoutForceFeedbackSwitchesItOff turns it off.
            StandInJoystick.ForceFeedback = true;
            GameSetup.volumeSFX = volumeSFX; GameSetup.volumeMusic = volumeMusic; GameSetup.FFGain = ffGain;
            GameSetup.isMusic = isMusic; GameSetup.isUseJoystick = isUseJoystick;
            GameSetup.isWantJoystick = isWantJoystick; GameSetup.isUseForceFeedback = isUseFF;
            // The music tests set dt to 1 or 1.1, so it is put back to zero for the other users of
            // the shared counter.
            Rig.Counter.dt = 0f;
        }

        static Microsoft.DirectX.DirectSound.SecondaryBuffer Buffer(S.SoundType t, int copy = 0)
        {
            // The second index picks one of the copies held for a sound type.
            return S.buffers[(int)t, copy];
        }

        // ---------------------------------------------------------------- sound effects

        [Fact]
        public void LoopingSoundFadesUpToOptionVolumeAndAwayToSilence()
        {
            GameSetup.volumeSFX = 100;
            S.PlayLoopingSound(S.SoundType.wind);
            Assert.True(Buffer(S.SoundType.wind).Status.Looping);
            Assert.Equal(-10000, Buffer(S.SoundType.wind).Volume);   // starts silent

            // One 0.02 s step at 50000 per second raises the volume by 1000, from -10000 to -9000.
            S.FadeUp(S.SoundType.wind, 100, 0.02f);
            Assert.Equal(-9000, Buffer(S.SoundType.wind).Volume);    // 50000 per second
            // Twenty more steps would add 20000, but the volume stops at -1, the same value the
            // volume test below gives for 100 with SFX at 100.
            for (int i = 0; i < 20; i++) S.FadeUp(S.SoundType.wind, 100, 0.02f);
            Assert.Equal(-1, Buffer(S.SoundType.wind).Volume);       // stops at the target
            Assert.True(S.IsPlaying(S.SoundType.wind));

            // One call with 1.1 takes the sound to silence and stops it.
            S.FadeAway(S.SoundType.wind, 1.1f);
            Assert.Equal(-10000, Buffer(S.SoundType.wind).Volume);
            Assert.False(S.IsPlaying(S.SoundType.wind));
        }

        [Theory]
        [InlineData(100f, 100, -1)]
        [InlineData(60f, 100, -39)]       // -10^(40/25)
        [InlineData(100f, 50, -100)]      // the SFX option halves the wanted volume
        [InlineData(0f, 100, -10000)]
        public void EffectVolumeFollowsWantedVolumeAndSfxOption(float volume, int sfx, int expected)
        {
            GameSetup.volumeSFX = sfx;
            // Resets the copy counter so the next play uses copy 0, the copy the assert reads.
            S.SetSoundcounter(S.SoundType.starpickUp, 0);
            S.Volume(S.SoundType.starpickUp, volume);
            S.PlaySound(S.SoundType.starpickUp);
            Assert.Equal(expected, Buffer(S.SoundType.starpickUp, 0).Volume);
        }

        [Theory]
        [InlineData(50, 100)]
        [InlineData(44100, 44100)]
        [InlineData(300000, 200000)]
        public void FrequencyIsClampedToTheBufferRange(int asked, int set)
        {
            S.SetSoundcounter(S.SoundType.impact, 0);
            // The cases show the range: 50 becomes 100, 300000 becomes 200000, and 44100 passes
            // through unchanged.
            S.SetFreq(S.SoundType.impact, asked);
            Assert.Equal(set, Buffer(S.SoundType.impact, 0).Frequency);
        }

        [Fact]
        public void RepeatedEffectsPlayOnSeparateCopies()
        {
            S.SetSoundcounter(S.SoundType.bounce, 0);
            S.SetFreq(S.SoundType.bounce, 100);          // slow enough to still be playing below
            S.PlaySound(S.SoundType.bounce);
            S.SetFreq(S.SoundType.bounce, 100);
            // The second play goes to copy 1 while copy 0 is still playing, and copy 2 stays idle.
            S.PlaySound(S.SoundType.bounce);
            Assert.True(S.IsPlaying(S.SoundType.bounce, 0));
            Assert.True(S.IsPlaying(S.SoundType.bounce, 1));
            Assert.False(S.IsPlaying(S.SoundType.bounce, 2));
        }

        // ---------------------------------------------------------------- music

        Audio Music { get { return Rig.Get<Audio>(Rig.Engine, "ourAudio"); } }

        [Theory]
        [InlineData(true, 100, -501)]
        [InlineData(true, 50, -600)]
        [InlineData(false, 100, -501)]
        public void MusicStartsAtOptionVolumeOnlyWhenMusicIsOn(bool on, int volume, int expected)
        {
            // With music off the volume is still set to -501, but isWasMusic stays false and the
            // position stays at 0.
            GameSetup.isMusic = on;
            GameSetup.volumeMusic = volume;
            GameEngine engine = Rig.Engine;
            engine.InitMusic(1);
            engine.StartMusic();
            // Gives playback 30 ms so CurrentPosition can move past zero.
            Thread.Sleep(30);

            Assert.Equal(expected, Music.Volume);
            Assert.Equal(on, engine.isWasMusic);
            Assert.Equal(on, Music.CurrentPosition > 0);
            engine.StopMusic();
        }

        [Fact]
        public void FadeAwayLowersMusicThenStartsTheNextTrack()
        {
            GameSetup.isMusic = true;
            GameSetup.volumeMusic = 100;
            GameEngine engine = Rig.Engine;
            engine.InitMusic(1);
            engine.StartMusic();
            Audio first = Music;
            engine.MusicVolumeFadeAway(3);

            Rig.Counter.dt = 1f;                      // 0.3 of the fade per second
            engine.CheckMusic(false);
            Assert.Equal(-515, first.Volume);         // -500 - 10^((100 - 70) / 25)
            engine.CheckMusic(false);
            engine.CheckMusic(false);
            Assert.Equal(-4481, first.Volume);        // -500 - 10^((100 - 10) / 25)
            engine.CheckMusic(false);

            // Music reads ourAudio each time, so NotSame shows that a new Audio object replaced
            // the faded one.
            Assert.NotSame(first, Music);
            Assert.Equal(-501, Music.Volume);
            // After the fourth check the fade counter is back to zero and the next track plays at
            // -501.
            Assert.Equal(0f, engine.musicFadeAwayCounter);
            Assert.True(engine.isWasMusic);
            engine.StopMusic();
        }

        [Fact]
        public void SwitchingMusicOptionStopsAndRestartsTheMusic()
        {
            GameSetup.isMusic = true;
            GameEngine engine = Rig.Engine;
            engine.InitMusic(2);
            engine.StartMusic();
            Rig.Counter.dt = 1.1f;                    // checks run once per second

            GameSetup.isMusic = false;
            engine.CheckMusic(false);
            Assert.False(engine.isWasMusic);
            // Waits briefly before reading the position, which must be back at zero once the music
            // is stopped.
            Thread.Sleep(20);
            Assert.Equal(0.0, Music.CurrentPosition);

            GameSetup.isMusic = true;
            engine.CheckMusic(false);
            Assert.True(engine.isWasMusic);
            // Turning music back on restarts it with looping on.
            Assert.True(engine.isLoopMusic);
            engine.StopMusic();
        }

        // ---------------------------------------------------------------- joystick

        /// <summary>Set up as GameEngine does on a first start: defaults (LoadSetup), then Create.</summary>
        static JoystickHandler Controller()
        {
            // Both joystick options are set before Create, and the assert fails the test at once
            // if no controller is found.
            GameSetup.isWantJoystick = true;
            GameSetup.isUseJoystick = true;
            var joystick = new JoystickHandler();
            joystick.DefaultJoystickSetup();
            joystick.Create(Rig.Engine);
            Assert.True(joystick.isJoystick);
            return joystick;
        }

        [Fact]
        public void ControllerButtonsActAsMapped()
        {
            JoystickHandler joystick = Controller();
            // With the default mapping, button 3 gives Acc and button 1 gives Break; Speed is not
            // pressed.
            StandInJoystick.Buttons[3] = true;
            StandInJoystick.Buttons[1] = true;
            joystick.GetJoystickData();

            Assert.True(joystick.isActionPressed[(int)JoystickHandler.Action.Acc]);
            Assert.True(joystick.isActionPressed[(int)JoystickHandler.Action.Break]);
            Assert.False(joystick.isActionPressed[(int)JoystickHandler.Action.Speed]);
            Assert.True(joystick.IsAnyButtonPressed());

            StandInJoystick.Reset();
            // Polling again after the reset clears the actions.
            joystick.GetJoystickData();
            Assert.False(joystick.isActionPressed[(int)JoystickHandler.Action.Acc]);
        }

        [Theory]
        [InlineData(0.15f, 0f)]       // inside the dead zone of 20
        [InlineData(0.5f, 50f)]       // steers right
        [InlineData(-1f, -100f)]      // steers left
        public void StickSteersOnlyPastTheThreshold(float stick, float leftX)
        {
            JoystickHandler joystick = Controller();
            // The stick value is scaled to ±100: 0.5 gives 50 and -1 gives -100, while 0.15 gives
            // 15, which is under the dead zone of 20 and so reads 0.
            StandInJoystick.X = stick;
            joystick.GetJoystickData();
            Assert.Equal(leftX, joystick.leftX, 3);
        }

        [Fact]
        public void RebindingAButtonSwapsTheActions()
        {
            JoystickHandler joystick = Controller();
            StandInJoystick.Buttons[5] = true;
            joystick.GetJoystickData();
            // Binds Acc to the button being held (5); button 3, which had Acc, takes button 5's
            // old action, GearDown.
            Assert.True(joystick.ChangeButtonToPressed(JoystickHandler.Action.Acc));

            Assert.Equal(JoystickHandler.Action.Acc, joystick.buttonActionMap[5]);
            Assert.Equal(JoystickHandler.Action.GearDown, joystick.buttonActionMap[3]);
            Assert.Equal(5, joystick.ButtonMapped(JoystickHandler.Action.Acc));
            // Polling with button 5 still held now reports Acc.
            joystick.GetJoystickData();
            Assert.True(joystick.isActionPressed[(int)JoystickHandler.Action.Acc]);
        }

        [Fact]
        public void ForceFeedbackEffectsUseTheGainAndPlayOnlyWhenSwitchedOn()
        {
            GameSetup.isUseForceFeedback = true;
            GameSetup.FFGain = 6000;
            JoystickHandler joystick = Controller();
            Assert.True(joystick.isFFSupported);
            var effect = new Effect();
            // Reads the effect's current parameters into the struct. The gain is the 6000 option
            // value; the magnitude of 5000 comes from the effect's own setup.
            joystick.rumbleBounceHard.GetParameters(ref effect);
            Assert.Equal(6000, effect.Gain);
            Assert.Equal(5000, effect.Constant.Magnitude);

            joystick.StartEffect(joystick.rumbleBounceHard);
            Assert.True(joystick.rumbleBounceHard.EffectStatus.Playing);
            joystick.rumbleBounceHard.Stop();

            GameSetup.isUseForceFeedback = false;
            // With the option off, StartEffect leaves the effect stopped.
            joystick.StartEffect(joystick.rumbleBounceHard);
            Assert.False(joystick.rumbleBounceHard.EffectStatus.Playing);
        }

        [Fact]
        public void ControllerWithoutForceFeedbackSwitchesItOff()
        {
            GameSetup.isUseForceFeedback = true;
            StandInJoystick.ForceFeedback = false;
            // Create on a controller without force feedback switches the option off and leaves
            // rumbleBounce null; Dispose restores the option.
            JoystickHandler joystick = Controller();
            Assert.False(joystick.isFFSupported);
            Assert.False(GameSetup.isUseForceFeedback);
            Assert.Null(joystick.rumbleBounce);
        }
    }
}
