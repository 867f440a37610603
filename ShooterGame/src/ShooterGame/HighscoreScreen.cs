/*
 * Screen that lists up to 22 stored high scores in five text columns, filtered by game type. The
 * player cycles filters with the combo-box actions, each of which rebuilds the table. The table
 * also rebuilds whenever the shared storage reports a change. The most recent score is written
 * again into a separate "MostRecent" text at the same row so it stands out. Other actions open a
 * QR code screen (or a message in trial mode) or raise Cancelled and close the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContentAssembly;
using ShooterGame;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Highscores2;

namespace ShooterGame
{
    class HighscoreScreen : GameScreen
    {
        /// <summary>
        /// Key of the procedural texture that UnloadContent removes from the shared texture store.
        /// </summary>
        private const string QRCODE_TEXNAME = "$qrcode";

        protected PlayerIndex Controller;

        public HighScoreManager.GameTypeFilter ScoreFilter { get; protected set; }

        public event EventHandler<EventArgs> Cancelled;

        public HighscoreScreen(PlayerIndex controller)
        {
            ScoreFilter = HighScoreManager.GameTypeFilter.ANY;
            Controller = controller;
            ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black);

            // The screen subscribes to the storage singleton so that any change to the stored
            // scores redraws the open table.
            HighScoreStorage.Instance.HighscoresChanged +=HighScoresChanged;
        }

        ~HighscoreScreen()
        {
            HighScoreStorage.Instance.HighscoresChanged -= HighScoresChanged;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            // The window template must be built before RebuildHighscores, which finds its columns
            // by window name.
            BuildFromTemplate("GUI/Highscores");

            // populate window information with appropriate high score content
            RebuildHighscores();
        }

        public override void UnloadContent()
        {
            base.UnloadContent();

            HighScoreStorage.Instance.HighscoresChanged -= HighScoresChanged;
            ThreadSafeContentManager.ProceduralTextures.Remove(QRCODE_TEXNAME);
        }

        /// <summary>
        /// A column window that does not exist is skipped without error.
        /// </summary>
        private void SetColumnText(string columnName, string objName, string text)
        {
            WindowDef window = desktop.GetWindowByName(columnName);
            if (window != null)
            {
                window.SetWindowText(objName, text);
            }
        }

        public void RebuildHighscores()
        {
            // Refresh highscore table
            HighScoreManager highscores = Program.game.Highscores;
            // The filter name serves both as the game-type query value and as the label shown at
            // the top.
            string sortname = highscores.GetGameTypeFilterName(ScoreFilter, string.Empty);
            // Get top 22!
            Highscore[] scores = HighScoreStorage.Instance.QueryHighscores(null,                 // profile name
                                                                           ScoreFilter == HighScoreManager.GameTypeFilter.ANY ? null : sortname, // gametype
                                                                           null,                 // min score
                                                                           null,                 // max score
                                                                           null,                 // casual mode
                                                                           22,                   // count
                                                                           highscores.MostRecent // most recent score
                                                                           );

            string name = String.Empty;
            string gametype = String.Empty;
            string date = String.Empty;
            string score = String.Empty;
            string valor = String.Empty;

            // With no results, only the name column carries the message. The other columns stay
            // empty.
            if (scores.Length == 0)
            {
                name = "No High Scores found for this game type...";
            }

            // Each column is one newline-separated string with one line per score, so rows line up
            // across the five columns.
            for (int i = 0; i < scores.Length; i++)
            {
                Highscore hiscore = scores[i];
                name += hiscore.Gamertag + "\n";
                gametype += hiscore.Gametype + "\n";
                date += hiscore.Date.ToShortDateString() + "\n";
                valor += hiscore.Statistic.ToString() + "\n";
                score += hiscore.Score.ToString() + "\n";
            }

            // This result is used without a null check, so the template must contain a window
            // named "FilterName".
            desktop.GetWindowByName("FilterName").Text = sortname.ToUpperInvariant();

            SetColumnText("GamerTag", "Text", name);
            SetColumnText("GameType", "Text", gametype);
            SetColumnText("Date", "Text", date);
            SetColumnText("Valor", "Text", valor);
            SetColumnText("Highscore", "Text", score);

            // Setup Most Recent text as white
            score = string.Empty;

            // The old highlight is cleared first, so nothing is highlighted if the most recent
            // score is not in the list.
            SetColumnText("GamerTag", "MostRecent", string.Empty);
            SetColumnText("GameType", "MostRecent", string.Empty);
            SetColumnText("Date", "MostRecent", string.Empty);
            SetColumnText("Valor", "MostRecent", string.Empty);
            SetColumnText("Highscore", "MostRecent", string.Empty);

            for (int i = 0; i < scores.Length; i++)
            {
                Highscore hiscore = scores[i];
                // Compared with == against MostRecent. For example, a match in the third row
                // writes its values after "\n\n", on the same line as that row.
                if (hiscore == highscores.MostRecent)
                {
                    SetColumnText("GamerTag", "MostRecent", score + hiscore.Gamertag);
                    SetColumnText("GameType", "MostRecent", score + hiscore.Gametype);
                    SetColumnText("Date", "MostRecent", score + hiscore.Date.ToShortDateString());
                    SetColumnText("Valor", "MostRecent", score + hiscore.Statistic.ToString());
                    SetColumnText("Highscore", "MostRecent", score + hiscore.Score.ToString());
                    break;
                }
                score += "\n";
            }
        }

        void HighScoresChanged(object sender, EventArgs e)
        {
            RebuildHighscores();
        }

        public override void HandleInput()
        {
            // Previous / Next Filter
            if (InputManager.IsActionTriggered(Controller, InputManager.Action.ComboBoxPrevious))
            {
                var values = EnumUtil.GetValues<HighScoreManager.GameTypeFilter>();
                // Steps back with wrap-around. For example, with 4 filters at index 0, (0 - 1 + 4)
                // % 4 = 3.
                ScoreFilter = values[(values.IndexOf(ScoreFilter) - 1 + values.Count) % values.Count];
                AudioManager.PlayCue("Sort");
                RebuildHighscores();
            }
            
            if (InputManager.IsActionTriggered(Controller, InputManager.Action.ComboBoxNext))
            {
                var values = EnumUtil.GetValues<HighScoreManager.GameTypeFilter>();
                // Steps forward, wrapping from the last filter back to the first.
                ScoreFilter = values[(values.IndexOf(ScoreFilter) + 1) % values.Count];
                AudioManager.PlayCue("Sort");
                RebuildHighscores();
            }
            
            // X - View Highscores via Web!
            if (InputManager.IsActionTriggered(Controller, InputManager.Action.Augmentation))
            {
                AudioManager.PlayCue("Continue");

                if (Program.game.WasTrialMode)
                {
                    string errorMessage = "Trial editions do not have the capability to share your scrores with the rest of the world.";
                    
                    MessageBoxScreen messageBoxErrorScreen = new MessageBoxScreen(errorMessage, Controller);
                    messageBoxErrorScreen.ScaleMessage(1.25f);
                    messageBoxErrorScreen.SetButtonMode(MessageBoxScreen.ButtonMode.ONE);

                    ScreenManager.AddScreen(messageBoxErrorScreen);
                }
                else
                    ScreenManager.AddScreen(new QRCodeScreen(Controller));
            }
            
            // Back - Return to menu!
            if (InputManager.IsActionTriggered(Controller, InputManager.Action.Back))
            {
                // Listeners are notified before the screen starts exiting.
                if (Cancelled != null)
                    Cancelled(this, EventArgs.Empty);
                
                AudioManager.PlayCue("Cancel");
                ExitScreen();
            }
        }
    }
}
