//-----------------------------------------------------------------------------
// ModeSelectScreen.cs
//-----------------------------------------------------------------------------

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework.GamerServices;
using Highscores2;


namespace ShooterGame
{
    /// <summary>
    /// Menu screen that lets the user pick the game mode to play.
    /// </summary>
    class ModeSelectScreen : MenuScreen
    {
        /// <summary>
        /// BeginSession sets this before ConfirmBeginSession hands it to StageSelectScreen.
        /// </summary>
        LocalGameMode gameMode;

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public ModeSelectScreen(PlayerIndex playerIdx):
            base(playerIdx)
        {
            gameMode = LocalGameMode.CONQUEST;
            // Only this constructor sets the Dissolve screen effect; the overload taking a mode
            // does not.
            ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black);
        }

        public ModeSelectScreen(PlayerIndex playerIdx, LocalGameMode mode) :
            base(playerIdx)
        {
            gameMode = mode;
        }

        /// <summary>
        /// Builds the menu from its template and enables the modes
        /// the player has unlocked.
        /// </summary>
        public override void LoadContent()
        {
            // These handler names are passed together with the template path to BuildFromTemplate,
            // which wires the menu entries to these methods.
            Dictionary<string, EventHandler<EventArgs>> methodMap = new Dictionary<string, EventHandler<EventArgs>>();
            methodMap.Add("onConquest", ConquestModeMenuEntrySelected);
            methodMap.Add("onArcadeMode", ArcadeModeMenuEntrySelected);
            methodMap.Add("onRealismMode", RealismModeMenuEntrySelected);
            methodMap.Add("onChaosMode", ChaosModeMenuEntrySelected);
            methodMap.Add("onBossRush", BossRushModeMenuEntrySelected);
            BuildFromTemplate("GUI/ModeSelect", methodMap);

            // The Chaos and Boss Rush entries unlock only once the saved unlocked-map count
            // reaches NUM_MAPS.
            bool enableExtremes = Program.game.GameSave.GameData.mapsUnlocked >= GameStorage.SaveGameData.NUM_MAPS;
            
            EnableMenuEntry("ChaosMode", enableExtremes);
            EnableMenuEntry("BossRush", enableExtremes);

            // This needs the template to contain a "Conquest" window holding a "Text" child; the "
            // +" marks that the extra modes are unlocked.
            WindowDef conqWin = desktop.GetWindowByName("Conquest");
            WindowDef txt = conqWin.GetWindowByName("Text");
            txt.Text += enableExtremes ? " +" : string.Empty;
            
            base.LoadContent();
        }

        #endregion

        #region Unload
  

        /// <summary>
        /// Unload graphics content used by the game.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();
        }

        #endregion

        #region Update and Draw

        public override void HandleInput()
        {
            // The Augmentation action pushes the upgrade screen on top, and base.HandleInput still
            // processes the rest of the input this frame.
            if (InputManager.IsActionTriggered(controller, InputManager.Action.Augmentation))
            {
                ScreenManager.AddScreen(new UpgradeScreen(controller));
                AudioManager.PlayCue("Continue");
            }
            base.HandleInput();
        }

        #endregion

        #region Handler methods

        void ConfirmBeginSession(object sender, EventArgs e)
        {           
            // This reads the gameMode field rather than a parameter, so BeginSession must store
            // the mode first.
            ScreenManager.AddScreen(new StageSelectScreen(controller, gameMode));
        }
        
        /// <summary>
        /// buttonTwo is the second button label for the trial prompt; Realism and Chaos pass null.
        /// </summary>
        void BeginSession(LocalGameMode mode, string buttonTwo)
        {
            gameMode = mode;

            if (Guide.IsTrialMode)
            {
                // In trial mode the purchase prompt is shown first; its Cancelled event continues
                // to stage selection, so declining still starts the session.
                PromptTrialModeUserScreen pay = new PromptTrialModeUserScreen(MainMenuScreen.purchase_game_perks_message, controller);
                pay.SetDefaultConfiguration(null, buttonTwo);

                pay.Cancelled += ConfirmBeginSession;

                ScreenManager.AddScreen(pay);
            }
            else
            {
                // Outside trial mode, the handler is called directly with null arguments, which it
                // ignores.
                ConfirmBeginSession(null, null);
            }
        }


        /// <summary>
        /// Event handler for when the Conquest mode menu entry is selected.
        /// </summary>
        void ConquestModeMenuEntrySelected(object sender, EventArgs e)
        {
            BeginSession(LocalGameMode.CONQUEST, "Continue");
        }

        /// <summary>
        /// Event handler for when the Arcade mode menu entry is selected.
        /// </summary>
        void ArcadeModeMenuEntrySelected(object sender, EventArgs e)
        {
            BeginSession(LocalGameMode.ARCADE, "Continue");
        }

        void RealismModeMenuEntrySelected(object sender, EventArgs e)
        {
            BeginSession(LocalGameMode.REALISM, null);
        }

        void ChaosModeMenuEntrySelected(object sender, EventArgs e)
        {
            BeginSession(LocalGameMode.CHAOS, null);
        }

        void BossRushModeMenuEntrySelected(object sender, EventArgs e)
        {
            BeginSession(LocalGameMode.BOSSRUSH, "Continue");
        }
        #endregion
    }
}
