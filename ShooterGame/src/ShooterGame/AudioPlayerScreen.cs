/*
 * Plays a named sound as an overlay with a speaker label and a progress bar, built from the
 * "GUI/AudioPlayer" template. LoadContent fills in the speaker and then starts the sound. It tries
 * a sound effect first and, if that returns nothing, plays a cue instead. Update closes the screen
 * once AudioManager reports no active cue by that name, and UnloadContent stops playback and
 * restores the music volume.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace ShooterGame
{
    internal class AudioPlayerScreen : GameScreen
    {
        public String CueName;
        private String Speaker;
        private WindowDef ProgressBar;

        private Cue ActiceCue;
        private SoundEffectInstance ActiceSoundEffect;
        private float ActiceSoundEffectDuration;
        private float CurrentTime;

        public AudioPlayerScreen(String cuename, String speaker)
        {
            // Zero transition times make the screen Active on its first update. With WantsInput
            // false, IsActive never reports true for this screen.
            this.TransitionOnTime = TimeSpan.Zero;
            this.TransitionOffTime = TimeSpan.Zero;
            this.WantsInput = false;
            this.AlwaysOnTop = true;
            this.IsPopup = false;

            CueName = cuename;
            Speaker = speaker;

            ActiceCue = null;
        }

        public override void LoadContent()
        {
            BuildFromTemplate("GUI/AudioPlayer");
            ProgressBar = desktop.GetWindowByName("Progress");

            SetSpeaker(Speaker);
            StartSound();
        }

        public void SetSpeaker(String name)
        {
            Speaker = name;
            desktop.GetWindowByName("Speaker").Text = Speaker;
        }

        public override void UnloadContent()
        {
            base.UnloadContent();
            StopSound();
        }

        public void StartSound()
        {
            WindowDef wind = desktop.GetWindowByName("Content");
            // Background music is turned down to 0.2 while the sound plays; StopSound sets it back
            // to 1.0.
            AudioManager.SetMusicVolume(0.2f);

            // A sound-effect instance gets timed playback and a visible progress area; otherwise
            // the sound falls back to a cue and the Content window is hidden.
            if( (ActiceSoundEffect = AudioManager.PlaySoundEffect(CueName, false)) != null )
            {
                CurrentTime = 0f;
                ActiceSoundEffectDuration = AudioManager.GetSoundEffectDuration(CueName);
                wind.Visible = true;
            }
            else
            {
                ActiceCue = AudioManager.PlayCue(CueName, false);
                wind.Visible = false;
            }
        }

        public void StopSound()
        {
            AudioManager.SetMusicVolume(1.0f);
            // Both kinds of sound are stopped by name, since StartSound may have used either.
            AudioManager.StopSoundEffect(CueName);
            AudioManager.StopCue(CueName);

            ActiceSoundEffect = null;
            ActiceCue = null;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if( AudioManager.HasActiveCue(CueName) == false )
            {
                ExitScreen();
            }

            if( ProgressBar != null && ActiceSoundEffect != null && ActiceSoundEffect.State == SoundState.Playing )
            {
                CurrentTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                float percent = CurrentTime / ActiceSoundEffectDuration;
                // The bar is 270 units wide when playback completes; 5 seconds into a 10-second
                // effect gives a width of 135. It only advances while the instance reports
                // Playing.
                ProgressBar.Rect.Width = (int)(270 * percent);
            }
        }

        public override void HandleInput()
        {

        }
    }
}
