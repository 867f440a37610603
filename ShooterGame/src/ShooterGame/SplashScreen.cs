/*
 * Popup splash that counts down one second, only while it is uncovered and has focus, and also
 * waits for the game to finish loading. Then it plays a cue, draws the splash texture through a
 * screen effect, closes and opens the press-start screen with its callback wired to the game.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using ContentAssembly;

namespace ShooterGame
{
	class SplashScreen : GameScreen
	{
        private float waittime;
		private Texture2D texture;
		
		public SplashScreen()
		{
			IsPopup = true;
			// Loaded in the constructor so it is ready for the effect drawn on exit.
			texture = ThreadSafeContentManager.LoadContent<Texture2D>( "Textures/MainMenu/InlandSplash" );
			waittime = 1.0f;
		}
		
		public override void LoadContent()
		{
			BuildFromTemplate( "GUI/SplashScreen", true );
		}
		
		public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
		{
			if( !otherScreenHasFocus && !coveredByOtherScreen ){			
            	waittime -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            	waittime = Math.Max( 0, waittime );
			}
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
		}

		public override void HandleInput()
		{
			if( waittime <= 0 && !Program.game.IsLoading )
			{
			    AudioManager.PlayCue( "Splash" );
			    ScreenEffect.DrawEffect( BlendState.NonPremultiplied, texture, null, null, 0, 0, 1.0, Color.White, Color.White );
				ExitScreen();
				
				PressStartScreen splash = new PressStartScreen();
				splash.ButtonPressed += new EventHandler<EventArgs>( Program.game.PressStartScreenCallback );
				ScreenManager.AddScreen( splash );
			}
		}
	}
}
