/*
 * Plays a popup credits roll: the Content window scrolls up from below the screen, holds once its
 * bottom edge is in view, fades out and closes, over a muted, non-looping background video and the
 * Credits music. LoadContent positions the windows and pushes the music, which UnloadContent pops
 * again. HandleInput drives the scroll and the hold with ScrollTimer, advanced by frame time, and
 * toggles pause on Ok, while Update pauses the desktop's videos whenever the game loses focus. If
 * the template yields no desktop the screen exits at once.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using FileIO;

namespace ShooterGame
{
	class CreditsScreen : GameScreen
	{
		// the index of the controller currently starting the game.
		protected PlayerIndex Controller;		
		// current window definitions.
		protected string GUIFilename;
		// content window.
		protected WindowDef ContentWindow;
		// pause state.
		protected bool GameNotInFocus;
		protected bool IsPaused;
		// timer counting down the roll.
		protected float ScrollTimer;
		// The cue to play if back is pressed.
		public string CancelCue { get; set; }

		public CreditsScreen( PlayerIndex controller, string guifile ) 
		{
			IsPaused = false;
			// Seeds the focus state from the game so Update only reacts to focus changes that
			// happen after the screen opens.
			GameNotInFocus = Program.game.NotInFocus;
			GUIFilename = guifile;	
			Controller = controller;
			ContentWindow = null;
			
			CancelCue = "Cancel";
			
			IsPopup = true;
			
		    ScreenEffect.Dissolve( BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black );
			
            TransitionOffTime = System.TimeSpan.FromSeconds( 0.3f );
		}

		public override void LoadContent() 
		{
			BuildFromTemplate( GUIFilename );
			
			if( desktop != null ){
				ContentWindow = desktop.GetWindowByName( "Content" );
				// ScrollTimer counts up while the credits scroll and is later reused as the
				// countdown for the hold at the end.
				ScrollTimer = 0;

				if( ContentWindow != null )
				{
					ContentWindow.Visible = true;
					// Place the window offscreen.
					ContentWindow.Rect.Y = Globals.ScreenResolution.VirtualHeight;
				}
				
				WindowDef videoWindow = desktop.GetWindowByName( "CreditsGameplay" );
				if( videoWindow != null )
				{
				    videoWindow.UpdateBackgroundImage( false );
				    if( videoWindow.GetVideoPlayer() != null )
                    {
                        videoWindow.GetVideoPlayer().IsLooped = false;
                        videoWindow.GetVideoPlayer().IsMuted = true;
                    }
				}
				
				// Paired with the PopMusic call in UnloadContent.
				AudioManager.PushMusic( "Credits" );
			} else {
				ExitScreen();
			}
		}
		
        public override void UnloadContent()
        {
			base.UnloadContent();

			AudioManager.PopMusic();
        }

		public override void Draw() 
		{
			DrawGameScreen( null, null );
		}
		
		public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen ) 
		{
			base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );
			
            if( desktop != null )
            {
                // On regaining focus the videos go back to the user's own pause state rather than
                // simply resuming; on losing focus they are paused whatever that state is.
                if( GameNotInFocus && !Program.game.NotInFocus )
                {
                    GameNotInFocus = false;
                    desktop.PauseVideos( IsPaused );
                }
                else if( !GameNotInFocus && Program.game.NotInFocus )
                {
                    GameNotInFocus = true;
                    desktop.PauseVideos( true );
                }
            }
		}

		public override void HandleInput()
		{
 			int screenHeight = Globals.ScreenResolution.VirtualHeight;
           	// Done once the content's bottom edge is on screen; with no Content window this is
           	// true at once and, since ScrollTimer is still zero, the screen exits on the first
           	// call.
           	bool finished = ContentWindow == null || (ContentWindow.Rect.Y + ContentWindow.Rect.Height) <= screenHeight;
			bool cancel = InputManager.IsActionTriggered( Controller, InputManager.Action.Back );
			
			// show the background animation.
			WindowDef videoWindow = desktop.GetWindowByName( "CreditsGameplay" );
            if( videoWindow != null && videoWindow.GetVideoPlayer() != null )
            {
                videoWindow.Visible = (videoWindow.GetVideoPlayer().State != Microsoft.Xna.Framework.Media.MediaState.Stopped);
            }

			if( !finished && ContentWindow != null && !Program.game.NotInFocus )
			{
				// Multiplying by zero freezes the timer while paused, so the scroll position stops
				// without a separate branch.
				ScrollTimer += Globals.FrameTime * (IsPaused ? 0 : 1);
				// pan the Credits up.
 			    ContentWindow.Rect.Y = (int)(screenHeight - (ScrollTimer * 60.0));
			
			    // once the end is reached, hold it on screen for a few seconds.
				if( ContentWindow.Rect.Y + ContentWindow.Rect.Height <= screenHeight )
				{
				    // Scrolling runs at 60 virtual pixels per second: after 2 s of unpaused time
				    // the top sits 120 above the bottom of the screen. Clamping lines the bottom
				    // edge up exactly, and setting the timer to 4 starts the hold phase.
				    ContentWindow.Rect.Y = screenHeight - ContentWindow.Rect.Height;
				    ScrollTimer = 4.0f;
				}
			}
			// hold at the end
  		    else if( finished && ScrollTimer > 0 )
		    {
		        float oldTimer = ScrollTimer;
                ScrollTimer -= Globals.FrameTime * (IsPaused ? 0 : 1);
			    // Keeps finished false so the screen stays open until the hold timer runs out; the
			    // fade starts in the frame the timer crosses 1, leaving about three seconds of
			    // hold and one of fade.
			    finished = false;
	
			    // fade out
		        if( ScrollTimer < 1 && oldTimer >= 1 )
				    ScreenEffect.Dissolve( BlendState.NonPremultiplied, 1, 0.2, 0, Color.Black, Color.Black );
			}

			// if cancelled or finished, end the screen.			
			if( finished || cancel )
			{
			    // Only a cancel plays the cancel cue; a natural finish passes an empty cue name.
			    AudioManager.PlayCue( cancel ? CancelCue : string.Empty );
			    ExitScreen();
		    }
			// test for ok ( for pause )		    
			else if( desktop != null && InputManager.IsActionTriggered( Controller, InputManager.Action.Ok ) )
			{
			    // Ok toggles pause of both the videos and the music, and the scroll and hold
			    // timers are frozen through IsPaused.
			    IsPaused = !IsPaused;
			    if( IsPaused )
                {
			        desktop.PauseVideos( true );
			        AudioManager.PauseMusic();
                }
			    else
                {
			        desktop.PauseVideos( false );
					AudioManager.ResumeMusic();
				}
			}
		}
	}
}
