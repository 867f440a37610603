/*
 * Shows a loading message box with no buttons while a save game is loaded for the player, a load
 * the constructor starts. It stays up for at least one second and until the storage stops running,
 * then exits; when the load failed and storage was not refused, it tells the player no save was
 * found and, outside trial mode, saves fresh default data.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using FileIO;

namespace ShooterGame
{
    class LoadingGameScreen : MessageBoxScreen
    {
        private float MinimumWaitTime;
        private GameStorage storage;

        public LoadingGameScreen( GameStorage gameStorage, PlayerIndex player ) : base("",player)
        {
            storage = gameStorage;
            MinimumWaitTime = 1f;
            Message = "Searching for save game data... Please wait...";
            SetButtonMode( ButtonMode.NONE );
            SetCaption("LOADING GAME DATA");
            gameStorage.LoadGame(gameStorage.CreateProfileName(player));
        }

        public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
        {
			// Counts the minimum wait down to zero; HandleInput checks it before closing or
			// pumping storage tasks.
			MinimumWaitTime = Math.Max( MinimumWaitTime - (float)gameTime.ElapsedGameTime.TotalSeconds, 0f );
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        public override void HandleInput()
        {
            if( MinimumWaitTime <= 0 && !storage.IsRunning )
            {
                AudioManager.PlayCue( "SaveComplete" );
				ExitScreen();

				if( !Storage.Instance.UserRefusedStorage && storage.LoadFailed )
				{
					// A player with no signed-in gamer is named Guest in the message.
					Gamer gamer = Gamer.SignedInGamers[ Controller ];
				    string message = ( gamer == null ) ? "Guest" : gamer.Gamertag;
                    message = "No save game was found for " + message + "...";
					
				    if( !Guide.IsTrialMode ){
				        message += "\nA new save game will be created for this user.";
				    }
    				
                    MessageBoxScreen msgbox = new MessageBoxScreen( message, Controller );
                    msgbox.ScaleMessage( 1.25f );
                    msgbox.SetButtonMode( ButtonMode.ONE );

					if( !Guide.IsTrialMode ){
                        storage.SaveGame(storage.CreateProfileName(Controller), new GameStorage.SaveGameData());
					}
                    ScreenManager.AddScreen( msgbox ); 
				}
            }
            else if( MinimumWaitTime <= 0 && storage.IsRunning && Storage.Instance.HasTasksToProcess )
            {
                // While the load still runs, queued storage tasks are triggered and the wait is
                // reset, so this happens at most about once per second.
                Storage.Instance.TriggerIOTasks();
                MinimumWaitTime = 1f;
            }
        }
    }
}
