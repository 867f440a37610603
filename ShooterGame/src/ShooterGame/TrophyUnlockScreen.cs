using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace ShooterGame
{
    class TrophyUnlockScreen : GameScreen
    {
        // the index of the controller initiating the notify.
		protected PlayerIndex Controller;

		/// <summary>
        /// Time left to display the notification.
        /// </summary>
        private float NotifyTime;
        /// <summary>
        /// Notify message to display to the screen.
        /// </summary>
        private string Message;
        /// <summary>
        /// Notify title to display to the screen.
        /// </summary>
        private string Title;
		
        /// <summary>
        /// Constructor, disables transitions and sets the message to display.
        /// </summary>
        /// <param name="notification"></param>
        public TrophyUnlockScreen( string notification, PlayerIndex controller ) : this( notification, "GAME TROPHY UNLOCKED", controller ) 
        {
        }
		
        /// <summary>
        /// Constructor, disables transitions and sets the message to display.
        /// </summary>
        /// <param name="notification"></param>
        /// <param name="title"></param>
        public TrophyUnlockScreen( string notification, string title, PlayerIndex controller ) 
        {
            TransitionOnTime = TimeSpan.Zero;
            TransitionOffTime = TimeSpan.Zero;
			WantsInput = false;
			AlwaysOnTop = true;
			IsPopup = false;
			
			NotifyTime = 5.0f; //timer for how long the description and title stay on-screen
            Message = notification;
            Title = title;
			Controller = controller;
        }

        public override void LoadContent()
        {
            AudioManager.PlayCue( "TrophyUnlocked" );

            BuildFromTemplate( "GUI/AchievementUnlock" );
			desktop.GetWindowByName( "Description" ).Text = Message;
			desktop.GetWindowByName( "Title" ).Text = Title;
			
			// change player index to the right controller.
			WindowDef icons = this.desktop.GetWindowByName( "PlayerIndex" );
			
			// now turn on the currently active controller, turn off all others.
			for( int i = 0; i < icons.Children.Count; ++i )
			{
			    icons.Children[i].Visible = ( i == (int)Controller );
			}
        }
        public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen ) 
		{
			base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );

			// count down the display time
            NotifyTime = Math.Max( NotifyTime - (float)gameTime.ElapsedGameTime.TotalSeconds, 0f );
            if( NotifyTime <= 0.0f )
            {
                ExitScreen();
            }
        }
		public override void HandleInput()
		{
		}
    }
}
