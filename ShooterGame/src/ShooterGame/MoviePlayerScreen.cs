/*
 * Popup screen that plays a movie as the background of the "Content" window, optionally with a
 * separate music track in place of the video's own sound. LoadContent builds the template, sets
 * the movie and queues an async task that loads the video and sizes and centres the window by the
 * zoom mode. Only then does the window become visible; until that point Draw shows a "Loading"
 * window. During playback, Update follows the game's pause state and HandleInput lets the user
 * pause or cancel, and the screen exits with a short dissolve once the content stops.
 * UnloadContent clears the video and undoes the music change made on load.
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
    internal class MoviePlayerScreen : GameScreen
    {
        /// <summary>
        /// How the video size is scaled before centring: unchanged, halved, doubled, or stretched
        /// to the full viewport.
        /// </summary>
        public enum ZoomMode
        {
            NONE,
            SCALEHALF,
            SCALE2X,
            STRETCH
        }

        protected PlayerIndex Controller;
        protected String MovieFilename;             // Which movie to load

        protected String AudioTrack;    // The audio file to play instead
        public bool ForceMemoryStream { get; set; }
        public String CancelCue { get; set; }

        public bool HasCustomTrack
        {
            get
            {
                return !String.IsNullOrEmpty(AudioTrack);
            }
        }

        protected WindowDef ContentWindow;  // The window containing the content

        /// <summary>
        /// The last game pause state seen, compared on each update to detect changes.
        /// </summary>
        protected bool GameIsPaused;
        /// <summary>
        /// Set by the Ok action; while it is true, unpausing the game does not resume playback.
        /// </summary>
        protected bool UserPaused;
        protected ZoomMode Mode;

        public MoviePlayerScreen(PlayerIndex controller, String moviefile, String audiotrack, ZoomMode mode)
        {
            UserPaused = false;
            ForceMemoryStream = false;
            // Captured at creation, so Update reacts only to later changes.
            GameIsPaused = Program.game.IsPaused;

            MovieFilename = moviefile;
            AudioTrack = audiotrack;
            Controller = controller;
            ContentWindow = null;
            Mode = mode;
            CancelCue = "Cancel";
            IsPopup = true;
            
            // Start out with a dissolve
            ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black);
        }

        public override void LoadContent()
        {
            FileIO.Storage.Task task = null;

            // The template's content is loaded with forceMemoryStream set.
            BuildFromTemplate("GUI/MoviePlayer", true);
            this.ContentWindow = desktop.GetWindowByName("Content");

            if( this.ContentWindow != null )
            {
                this.ContentWindow.Backcolor = Color.Black;
                this.ContentWindow.Background = MovieFilename;
                // The window stays hidden until the async task has sized the video; the other
                // methods use its visibility to tell whether the movie is ready.
                this.ContentWindow.Visible = false;

                // Update the size of the window
                FileIO.Storage storage = FileIO.Storage.Instance;

                if( task == null )
                {
                    task = new FileIO.Storage.Task(() =>
                    {
                        ContentWindow.UpdateBackgroundImage(ForceMemoryStream);
                        WindowDef.UIVideoPlayer player = ContentWindow.GetVideoPlayer();
                        // Without a video player, the window is shown at its template size.
                        if( player == null )
                        {
                            ContentWindow.Visible = true;
                            return;
                        }

                        float aspectRatio = Globals.ScreenResolution.ScreenAspectRatio;
                        // Aspect correction example: with a 16:9 screen and a 640×480 video, 16/9
                        // × 480/640 ≈ 1.33, so the width scale is 1.33 and the height scale 1
                        // before the zoom mode applies.
                        aspectRatio *= (float)player.Height / (float)player.Width;
                        Vector2 scale = new Vector2(aspectRatio, 1f);

                        player.IsLooped = false;
                        // The video's own sound is muted when a separate track plays.
                        player.IsMuted = this.HasCustomTrack;

                        switch( Mode )
                        {
                            case ZoomMode.SCALEHALF:
                                scale *= 0.5f;
                                break;

                            case ZoomMode.SCALE2X:
                                scale *= 2f;
                                break;

                            case ZoomMode.STRETCH:
                                Viewport final = Globals.ScreenResolution.ScreenViewport;
                                // Stretch replaces the aspect correction and fits the video to the
                                // screen viewport on each axis separately.
                                scale.X = (float)final.Width / (float)player.Width;
                                scale.Y = (float)Globals.ScreenResolution.ScreenViewport.Height / (float)player.Height;
                                break;

                            case ZoomMode.NONE:
                            default:
                                break;
                        }

                        // The sizes are converted to virtual units and rounded up, and the window
                        // is then centred in the virtual screen.
                        int width = (int)Math.Ceiling(scale.X * player.Width * Globals.ScreenResolution.Scale2Virtual.X);
                        int height = (int)Math.Ceiling(scale.Y * player.Height * Globals.ScreenResolution.Scale2Virtual.Y);
                        this.ContentWindow.Rect.X = (Globals.ScreenResolution.VirtualWidth - width) / 2;
                        this.ContentWindow.Rect.Y = (Globals.ScreenResolution.VirtualHeight - height) / 2;
                        this.ContentWindow.Rect.Width = width;
                        this.ContentWindow.Rect.Height = height;

                        this.ContentWindow.Visible = true;
                    });
                }
                storage.QueueAsyncTask(task);
            }

            // A custom track is pushed onto the music stack for the movie; otherwise the current
            // music is paused. UnloadContent reverses whichever was done.
            if( this.HasCustomTrack )
            {
                AudioManager.PushMusic(this.AudioTrack);
            }
            else
            {
                AudioManager.PauseMusic();
            }
        }

        public override void UnloadContent()
        {
            if( ContentWindow != null )
            {
                // The movie background is cleared and the images refreshed before the base class
                // disposes the desktop.
                ContentWindow.Background = String.Empty;
                ContentWindow.RefreshImages();
            }
            base.UnloadContent();

            if( this.HasCustomTrack )
            {
                AudioManager.PopMusic();
            }
            else
            {
                AudioManager.ResumeMusic();
            }
        }

        private void Pause()
        {
            // Pausing and resuming only act once the video window is visible, and they keep the
            // custom track in step with the video.
            if( ContentWindow != null && ContentWindow.Visible )
            {
                ContentWindow.GetVideoPlayer().Pause();
                if( this.HasCustomTrack )
                {
                    AudioManager.PauseMusic();
                }
            }
        }

        private void Resume()
        {
            // A user pause takes precedence over the game being unpaused.
            if( UserPaused )
            {
                return;
            }

            if( ContentWindow != null && ContentWindow.Visible )
            {
                ContentWindow.GetVideoPlayer().Resume();
                if( this.HasCustomTrack )
                {
                    AudioManager.ResumeMusic();
                }
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if( ContentWindow != null )
            {
                var player = ContentWindow.GetVideoPlayer();

                // Pause changes are followed only while the video is visible, and only when the
                // game's pause state flips, not on every paused frame.
                if( ContentWindow.Visible && player != null )
                {
                    // Handle game pausing
                    if( GameIsPaused && !Program.game.IsPaused )
                    {
                        GameIsPaused = false;
                        Resume();
                    }
                    else if( !GameIsPaused && Program.game.IsPaused )
                    {
                        GameIsPaused = true;
                        Pause();
                    }
                }
            }
        }

        public override void HandleInput()
        {
            // Content counts as finished when there is no content window, or when the window is
            // visible and its video has stopped. If a custom track is active, it must also have
            // stopped.
            bool contentstopped = ContentWindow == null || (ContentWindow.Visible && ContentWindow.IsVideoStopped());
            bool cancel = InputManager.IsActionTriggered(Controller, InputManager.Action.Back);
            bool pause = InputManager.IsActionTriggered(Controller, InputManager.Action.Ok);

            if( HasCustomTrack && AudioManager.GetActiveMusicCue() != null )
            {
                contentstopped = contentstopped && AudioManager.GetActiveMusicCue().IsStopped;
            }

            // The screen exits on a missing window, finished content, or Back while the video is
            // visible; the cancel cue plays only for Back.
            if( ContentWindow == null || contentstopped || (cancel && ContentWindow.Visible) )
            {
                ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black);
                AudioManager.PlayCue(cancel ? CancelCue : String.Empty);
                ExitScreen();
                return;
            }
            // Handle menu handling if the user can pause
            else if( pause && ContentWindow.Visible && ContentWindow.GetVideoPlayer().State != MediaState.Stopped )
            {
                // Ok toggles the user pause, but only while the video is visible and not stopped.
                UserPaused = !UserPaused;

                if( UserPaused )
                {
                    Pause();
                }
                else
                {
                    Resume();
                }
            }
        }

        public override void Draw()
        {
            if( ContentWindow != null )
            {
                // While the content window is still hidden, the Loading window is shown and drawn
                // through the base Draw and its choice of effect.
                this.ShowWindow("Loading", !ContentWindow.Visible);
                if( !ContentWindow.Visible )
                {
                    base.Draw();
                    return;
                }
            }

            // Once the video is visible, the desktop is drawn with no custom effect.
            DrawGameScreen(null, null);
        }
    }
}
