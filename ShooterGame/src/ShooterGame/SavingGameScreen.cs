/*
 * Message box without buttons that starts saving the high scores and the player's game data when
 * constructed. It closes once at least one second has passed and both saves have stopped running,
 * then optionally opens the high score screen.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using FileIO;

using Highscores2;

namespace ShooterGame
{
	class SavingGameScreen : MessageBoxScreen
	{
        private float MinimumWaitTime;
        private GameStorage storage;
		
		private bool gotoHighScore;
        
        public SavingGameScreen( GameStorage gameStorage, PlayerIndex player, bool showhighscore ) : base("",player)
        {
            storage = gameStorage;
			// display the high scores.
			gotoHighScore = showhighscore;
			
            MinimumWaitTime = 1f;
            Message = "\n\nAll Game Data is being saved." +
                     "\nDO NOT turn off the game or your console...";
            SetButtonMode( ButtonMode.NONE );
            SetCaption("SAVING GAME DATA");

            // Save high score.
			HighScoreStorage.Instance.SaveScores();
            gameStorage.SaveGame(gameStorage.CreateProfileName(player), gameStorage.GameData);
        }
		
		public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
		{
			MinimumWaitTime = Math.Max( MinimumWaitTime - (float)gameTime.ElapsedGameTime.TotalSeconds, 0f );
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
		}

		public override void HandleInput()
		{
			if( MinimumWaitTime <= 0 && !storage.IsRunning && !HighScoreStorage.Instance.IsRunning )
			{
                AudioManager.PlayCue( "StartScreen" );
				ExitScreen();
				
				if( gotoHighScore )
				{
                	// The high score screen is opened for the game's local player, which need not
                	// be the player passed to the constructor.
                	HighscoreScreen highScoreScreen = new HighscoreScreen( Program.game.LocalPlayerIndex );
                	ScreenManager.AddScreen( highScoreScreen );
				}
			}
		}
	}
}
