/*
 * Drives the heads-up display built from the "GUI/HUD" template. It shows a counting score, the
 * high score, a boss health bar, boss countdown text, an extend meter, and lives and item icons.
 * Setters write into named windows and skip the write when counters already holds the value.
 * HandleInput ticks the countdown by Globals.FrameTime and turns in-game actions into the upgrade
 * screen, a skip request, the pause box or an exit confirmation. Draw does nothing when capture
 * mode hides the HUD.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;

namespace ShooterGame
{
    public class HUD : GameScreen
    {
        /// <summary>
        /// Indexes into counters; each slot caches the last value written to one icon group or the
        /// high score.
        /// </summary>
        const int COUNT_LIVES = 0;
        const int COUNT_BOMB = 2;
        const int COUNT_BOOST = 3;
        const int COUNT_SHIELD = 4;
        const int COUNT_OVERCLOCK = 5;
        
        const int COUNT_HIGHSCORE = 6;

        int idealScore;
        int currentScore;

        /// <summary>
        /// Seconds left on the boss countdown; 0 means none is running.
        /// </summary>
        float ETATimer;
        string bossTextPrefix;
        bool enableSkipButton;

        int[] counters;

        public HUD()
        {
            idealScore = 0;
            currentScore = -1;
            ETATimer = 0;
            bossTextPrefix = String.Empty;
            enableSkipButton = false;
            // Every slot starts at -1, so the first setter call with any count of 0 or more always
            // writes its window.
            counters = Enumerable.Repeat(-1, 8).ToArray();
        }

        public override void LoadContent()
        {
            BuildFromTemplate("GUI/HUD");

            ShowSkipButton(false);
            base.LoadContent();
        }

        public void UpdateScore(int score, int highscore)
        {
            idealScore = score;

            if (currentScore < idealScore)
            {
                // Closes 10% of the gap per call, rounded up so it advances by at least one. For
                // example, 0 toward 100 gives 10, then 19, and 99 gives 100. A lower score leaves
                // the text unchanged.
                currentScore = (int)Math.Ceiling(MathHelper.Lerp(currentScore, idealScore, 0.1f));
                currentScore = Math.Min(currentScore, idealScore);

                desktop.GetWindowByName("Score").Text = currentScore.ToString();
            }

            // The shown high score never lags the counting score and is rewritten only when it
            // changes.
            highscore = Math.Max(currentScore, highscore);
            if (counters[COUNT_HIGHSCORE] != highscore)
            {
                counters[COUNT_HIGHSCORE] = highscore;
                SetWindowText("HighScore", highscore.ToString());
            }
        }

        public void SetETATimer(float eta, string title)
        {
            // A new countdown replaces a running one only if it is not longer. With 30 s left, 45
            // is ignored and 20 is taken.
            if (this.ETATimer <= 0 ||
                this.ETATimer >= eta)
            {
                // HandleInput appends the seconds formatted as two digits, giving text such as
                // "title 0:07".
                this.bossTextPrefix = title + " 0:";
                this.ETATimer = eta;
            }
        }

        public void SetBossHP(float percent)
        {
            WindowDef win = desktop.GetWindowByName("BossHP");
            win.Visible = (percent > 0);

            if (win.Visible)
            {
                WindowDef hp = win.GetWindowByName("Progress");
                // The bar is 270 px at full health: 0.5 gives 135, and values above 1 stop at 270.
                hp.Rect.Width = (int)(270 * MathHelper.Clamp(percent, 0, 1));
            }
        }

        public void ShowLevelUp()
        {
            AudioManager.PlayCue("LeveledUp");

            Vector3 pos = Program.game.LocalPlayer.LinearOrigin;
            RenderManager.AddWorldText("+LEVEL", Color.LawnGreen, pos, 0.0f, 2.0f, 0.5f, 100);
        }

        public void ShowSkipButton(bool showme)
        {
            enableSkipButton = showme;
            ShowWindow("Skip", showme);
        }

        public void SetExtend(float percentage)
        {
            // 1.0 fills the 80 px meter; 0.25 gives 20.
            int current_width = (int)(80 * percentage);

            WindowDef win = desktop.GetWindowByName("Extend");
            win.GetWindowByName("Current").Rect.Width = current_width;
            win.GetWindowByName("MaxText").Visible = (percentage >= 1);
        }

        public void SetLives(int lives)
        {
            SetIconCount(COUNT_LIVES, "Lives", lives, 4);
        }

        public void SetBombCount(int nItems) { SetIconCount(COUNT_BOMB, "Bomb", nItems); }
        public void SetBoostCount(int nItems) { SetIconCount(COUNT_BOOST, "Boost", nItems); }
        public void SetShieldCount(int nItems) { SetIconCount(COUNT_SHIELD, "Shield", nItems); }
        public void SetOverclockCount(int nItems) { SetIconCount(COUNT_OVERCLOCK, "Overclock", nItems); }

        /// <summary>
        /// Zero or negative hides the whole icon group; otherwise it is shown with its number.
        /// </summary>
        void SetIconCount(int iconid, string name, int nItems)
        {
            // do not change window cache if it is already the same
            if (counters[iconid] == nItems)
                return;

            counters[iconid] = nItems;

            WindowDef win = desktop.GetWindowByName(name);
            if (nItems <= 0)
            {
                win.Visible = false;
            }
            else
            {
                win.Visible = true;
                win.GetWindowByName("Count").Text = nItems.ToString();
            }
        }

        void SetIconCount(int iconid, string name, int nItems, int nMaxItems)
        {
            // do not change window cache if it is already the same
            if (counters[iconid] == nItems)
                return;

            counters[iconid] = nItems;

            WindowDef win = desktop.GetWindowByName(name);

            int i;
            // Above the cap, only Item0 and a number show: 6 lives with a cap of 4 shows Item0 and
            // "6" and hides Item1 to Item3. At or below the cap, one icon per item shows, so 2
            // lives shows Item0 and Item1 and hides the rest. 0 or fewer hides them all.
            if (nItems > nMaxItems)
            {
                i = 1;
                win.GetWindowByName("Item0").Visible = true;
                win.GetWindowByName("Count").Visible = true;
                win.GetWindowByName("Count").Text = nItems.ToString();
            }
            else
            {
                win.GetWindowByName("Count").Visible = false;
                for (i = 0; i < nItems; ++i)
                    win.GetWindowByName("Item" + i).Visible = true;
            }

            for (; i < nMaxItems; ++i)
                win.GetWindowByName("Item" + i).Visible = false;
        }

        /// <summary>
        /// Static, so any caller can open the one-button pause box; transitionIn is passed to
        /// MessageBoxScreen.
        /// </summary>
        public static void Pause(bool transitionIn)
        {
            string message = "Press the 'A' button to resume gameplay...";
            MessageBoxScreen messageBox = new MessageBoxScreen(message, Program.game.LocalPlayerIndex, transitionIn);
            messageBox.IsPauseScreen = true;
            messageBox.ScaleMessage(1.25f);

            messageBox.SetCaption("PAUSED");
            messageBox.SetButtonMode(MessageBoxScreen.ButtonMode.ONE);
            messageBox.SetButtonText(MessageBoxScreen.ButtonMode.ONE, "Resume");

            Program.game.ScreenManager.AddScreen(messageBox);
        }

        public override void HandleInput()
        {
            if (ETATimer > 0)
            {
                // Counted down and clamped at 0 before the text below is refreshed.
                ETATimer -= Globals.FrameTime;
                ETATimer = Math.Max(ETATimer, 0);
            }

            WindowDef win = desktop.GetWindowByName("BossText");
            if (win != null)
            {
                win.Visible = ETATimer > 0;
                win.Text = bossTextPrefix + this.ETATimer.ToString("00");
            }

            if (Program.game.GameState == LocalGameState.INGAME)
            {
                if (InputManager.IsActionTriggered(Program.game.LocalPlayerIndex, InputManager.Action.Augmentation))
                {
                    AudioManager.PlayCue("Continue");
                    this.ScreenManager.AddScreen(new UpgradeScreen(Program.game.LocalPlayerIndex, true));
                }

                // skip current spawning sequence
                if (InputManager.IsActionTriggered(Program.game.LocalPlayerIndex, InputManager.Action.SkipCutscene) && enableSkipButton)
                    GameSpawn.SkipSequence();

                // Pause wins over exit when both fire. Either one returns before base.HandleInput,
                // skipping it for that call.
                if (InputManager.IsActionTriggered(Program.game.LocalPlayerIndex, InputManager.Action.MainMenu))
                {
                    HUD.Pause(true);
                    return;
                }
                else if (InputManager.IsActionTriggered(Program.game.LocalPlayerIndex, InputManager.Action.ExitGame))
                {
                    string message = "Are you sure you wish to return to Main Menu?";

                    // The warning depends on game mode, then on trial status or, outside trial, on
                    // whether the player has a signed-in profile.
                    if (Program.game.GameMode == LocalGameMode.CONQUEST)
                        message += "\n!! Exiting now will force you to restart this mission. !!";
                    else
                        message += "\n!! Exiting now will restart you at Wave 1 when you return to this mode. !!";

                    if (Guide.IsTrialMode)
                    {
                        message += "\n!! Your game data is not saved in Trial games... !!";
                        message += "\n!! High scores are not saved in Trial games... !!";
                    }
                    else if (Gamer.SignedInGamers[Program.game.LocalPlayerIndex] == null)
                    {
                        message += "\n!! Without a signed in profile your game data may be lost... !!";
                    }

                    MessageBoxScreen messageBox = new MessageBoxScreen(message, Program.game.LocalPlayerIndex);
                    messageBox.IsPauseScreen = true;
                    messageBox.ScaleMessage(1.25f);

                    messageBox.SetCaption("RETURN TO MAIN MENU");
                    messageBox.SetButtonText(MessageBoxScreen.ButtonMode.ONE, "Return to Main Menu");
                    messageBox.SetButtonText(MessageBoxScreen.ButtonMode.TWO, "Resume");
                    // Accepted ends the session through ConfirmExitMessageBoxAccepted; no handler
                    // is attached for any other outcome.
                    messageBox.Accepted += ConfirmExitMessageBoxAccepted;

                    this.ScreenManager.AddScreen(messageBox);
                    return;
                }
            }

            base.HandleInput();
        }

        void ConfirmExitMessageBoxAccepted(object sender, EventArgs e)
        {
            Program.game.EndSession();
        }

        public override void Draw()
        {
            // Skips drawing when the NO_HUD bit is set in Globals.CaptureMode.
            if ((Globals.CaptureMode & CaptureFlags.NO_HUD) == 0)
                base.Draw();
        }
    }
}
