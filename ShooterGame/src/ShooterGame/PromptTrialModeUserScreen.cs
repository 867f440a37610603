#if !PC_VERSION
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using ContentAssembly;
#endregion

namespace ShooterGame
{
	class PromptTrialModeUserScreen : MessageBoxScreen
	{
		public PromptTrialModeUserScreen( string msg, PlayerIndex controller ) : base( msg, controller )
		{
		}

		public override void LoadContent()
		{
			base.LoadContent();

            ShowWindow( "MessageBG", true );
			if( desktop.GetWindowByName( "MessageBG" ) != null )
			{
				desktop.GetWindowByName( "MessageBG" ).Background = "Textures/Videos/credits";
				// load effect
				CustomEffect = ThreadSafeContentManager.LoadContent<Effect>( "Shaders/UserInterface" );
				// clone
				CustomEffect = CustomEffect.Clone();
				// currently using unfiltered.
				CustomEffect.CurrentTechnique = CustomEffect.Techniques["Unfiltered"];
			}
		}
		
		public void SetDefaultConfiguration( string one, string two )
		{
			SetButtonMode( ButtonMode.TWO );
			SetButtonText( ButtonMode.ONE, ( one != null ? one : "Purchase" ) );
			SetButtonText( ButtonMode.TWO, ( two != null ? two : "Cancel" ) );

			Accepted += ConfirmPurchaseMessageBox;
		}
		
        /// <summary>
        /// Event handler for when the user selects ok on the "ask purchase" message box.
        /// </summary>
        public void ConfirmPurchaseMessageBox( object sender, EventArgs e )
        {
            try
            {
                if( !Guide.IsVisible )
                {
                    // get controller index.
                    SignedInGamer player = SignedInGamer.SignedInGamers[ Controller ];
                    
                    InputManager.ClearKeyTriggers(); //messes with the input between the prompt and the current id player during purchase.
                    if( player != null && player.IsSignedInToLive && player.Privileges.AllowPurchaseContent )
                    {
                        // show the marketplace.
                        Guide.ShowMarketplace( player.PlayerIndex );
                    }
                    else
                    {
                        // show sign in.
                        Guide.ShowSignIn( 1, true );
                    }
                }
            }
            catch( GamerPrivilegeException e2 )
            {
				MessageBoxScreen msg = new MessageBoxScreen( e2.Message, Controller );
				msg.SetButtonMode( ButtonMode.ONE );
				ScreenManager.AddScreen( msg );
            }
        }
		
		public void ConfirmReturnToMainMenu( object sender, EventArgs e )
        {
			Program.game.EndSession();
		}
			
		public override void Draw()
		{
		    DrawGameScreen( CustomEffect, null );
		}
	}
}
#endif
