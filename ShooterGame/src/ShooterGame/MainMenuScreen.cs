/*
 * The main menu builds its entries from a GUI template by mapping action names to handlers. Each
 * HandleInput it refreshes the Continue, Trophies and Credits entries and the trial state.
 * LoadContent subscribes to profile sign-in and sign-out events and to the save and load events,
 * and UnloadContent removes them again. A sign change for the local player reloads the save and
 * rewrites the profile label. New Game may ask for confirmation, then overwrites the profile's
 * save with fresh data and opens mode select. Cancelling asks whether to exit, or in trial mode
 * shows the purchase prompt with an Exit button.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace ShooterGame
{
    /// <summary>
    /// The main menu screen is the first thing displayed when the game
    /// starts up
    /// </summary>
    class MainMenuScreen : MenuScreen
    {
        #region Variables

        // When the user unplugs their controller, we want to ignore it. This bool just records the state.
        private bool ignoreSignedInGamer;

        /// <summary>
        /// Shared by PromptTrialModeUser and OnCancel, so both purchase prompts show the same text.
        /// </summary>
        public static string purchase_game_perks_message =
            "In purchasing Retriution, you will get:\n\n" +
            "Unlimited play time.\n" +
            "Receive instant augmentation credits.\n" +
            "Access bonus Special Features and in-game Indie Trophies.\n" +
            "Share High Scores on Xbox LIVE & Global Ranking (via barcode scanner).\n" +
            "Save game progress.\n";

        #endregion

        #region Initialization

        /// <summary>
        /// Constructor fills in the menu contents.
        /// </summary>
        public MainMenuScreen(PlayerIndex playerIdx) :
            base(playerIdx)
        {
            Priority = -1;
        }

        /// <summary>
        /// Load graphics content.
        /// </summary>
        public override void LoadContent()
        {
            // The keys are the action names the GUI/MainMenu template refers to, and they are
            // passed in with the template when the screen is built.
            Dictionary<string, EventHandler<EventArgs>> actions =
                new Dictionary<string, EventHandler<EventArgs>>();

            actions.Add("onContinue", new EventHandler<EventArgs>(ContinueMenuEntrySelected));
            actions.Add("onNewGame", new EventHandler<EventArgs>(NewGameMenuEntrySelected));
            actions.Add("onHighScores", new EventHandler<EventArgs>(HighScoresGameMenuEntrySelected));
            actions.Add("onSaveGame", new EventHandler<EventArgs>(SaveGameMenuEntrySelected));
            actions.Add("onLoadGame", new EventHandler<EventArgs>(LoadGameMenuEntrySelected));
            actions.Add("onTrophies", new EventHandler<EventArgs>(TrophiesMenuEntrySelected));
            actions.Add("onHelp", new EventHandler<EventArgs>(HelpMenuEntrySelected));
            actions.Add("onExit", new EventHandler<EventArgs>(OnCancel));

            BuildFromTemplate("GUI/MainMenu", actions);

            // Set only while in-game and cleared again after the first profile check, so it covers
            // only this setup window.
            ignoreSignedInGamer = Program.game.GameState == LocalGameState.INGAME;

            // Subscribe to the signed in, and signed out events for the player index.
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);

            // Fills the profile label before the first frame instead of waiting for a sign-in
            // event.
            CheckForSignedInGamer();

            ignoreSignedInGamer = false;

            // Saving and loading both change the play time shown under the profile, so both go to
            // the one refresh handler.
            Program.game.GameSave.GameSaveEvent += new EventHandler(GameSave_GameLoaded);
            Program.game.GameSave.GameLoadEvent += new EventHandler(GameSave_GameLoaded);

            // Cue music.
            AudioManager.PushMusic("MainMenu");

            base.LoadContent();
        }

        public override void UnloadContent()
        {
            base.UnloadContent();

            // Unsubscribe to the signed in, and signed out events for the player index.
            SignedInGamer.SignedIn -= new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            SignedInGamer.SignedOut -= new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);

            Program.game.GameSave.GameSaveEvent -= new EventHandler(GameSave_GameLoaded);
            Program.game.GameSave.GameLoadEvent -= new EventHandler(GameSave_GameLoaded);
        }

        public override void ExitScreen()
        {
            base.ExitScreen();

            // Undoes the PushMusic from LoadContent.
            AudioManager.PopMusic();
        }

        #endregion

        #region Handle New Guide Interactivity

        /// <summary>
        /// Different achievements can be unlocked when a user signs in
        /// </summary>
        private void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            // Ignore the signed-in gamer.
            if (ignoreSignedInGamer)
                return;

            // Only an issue if we gave the user a chance to choose a different signed-in gamer.
            if (e.Gamer.PlayerIndex == Program.game.LocalPlayerIndex)
            {
                // Reloads the save for the newly signed-in local player before refreshing the
                // label, so the play time shown belongs to that profile.
                Program.game.LoadGame();

                CheckForSignedInGamer();
            }
        }

        /// <summary>
        /// when a player signs out we can adjust the display accordingly.
        /// </summary>
        private void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            if (e.Gamer.PlayerIndex == Program.game.LocalPlayerIndex)
            {
                // After sign-out the reload runs with no gamer signed in on that index, so the
                // label falls back to Guest.
                Program.game.LoadGame();
                CheckForSignedInGamer();
            }
        }

        private void GameSave_GameLoaded(object sender, EventArgs e)
        {
            CheckForSignedInGamer();
        }

        public static void PromptTrialModeUser(bool exitOnCancel)
        {
            // Prompt user to purchase game, otherwise, exit.
            PromptTrialModeUserScreen pm = new PromptTrialModeUserScreen(purchase_game_perks_message,
                Program.game.LocalPlayerIndex);

            // With exitOnCancel the cancel button reads "Exit To Main Menu" and cancelling returns
            // to the main menu; otherwise it reads "Continue" and simply closes the prompt.
            if (exitOnCancel)
            {
                pm.SetDefaultConfiguration(null, "Exit To Main Menu");
                pm.Cancelled += new EventHandler<EventArgs>(pm.ConfirmReturnToMainMenu);
            }
            else {
                pm.SetDefaultConfiguration(null, "Continue");
            }

            Program.game.ScreenManager.AddScreen(pm);
        }

        public void CheckForLoadedGameState()
        {
            SignedInGamer user = Gamer.SignedInGamers[controller];
            WindowDef continueMenuEntry = desktop.GetWindowByName("Continue");
            // Continue is shown only when HasOptionToContinue holds, and this is re-evaluated on
            // every HandleInput call.
            continueMenuEntry.Visible = HasOptionToContinue;

            // True once nothing can bring up the storage prompt: trial mode, storage refused, or a
            // save state that has left NotLoaded.
            bool installationPresent = Guide.IsTrialMode ||
                FileIO.Storage.Instance.UserRefusedStorage ||
                Program.game.GameSave.LoadedState != GameStorage.StorageState.INVALID;

            // Return, if the save/load storage prompt
            // has to take over the screen.
            if (!installationPresent)
                return;

            // Focus is left alone while a save or load is in progress.
            if (Program.game.GameSave.IsRunning)
                return;

            // Update the continue game menu button.
            if (continueMenuEntry == SelectedMenuEntry &&
                continueMenuEntry.Visible == false)
            {
                SetFocus(selectedEntry);
            }
        }

        public void CheckForSignedInGamer()
        {
            // A null entry means no profile is signed in on this controller.
            SignedInGamer user = SignedInGamer.SignedInGamers[controller];

            WindowDef profilewd = desktop.GetWindowByName("Profile");
            if (profilewd != null)
            {
                // Set the profile window as the signed in gamer.
                if (user != null)
                    profilewd.Text = "Profile: " + user.Gamertag;
                else
                    profilewd.Text = "Profile: Guest";

                // The second line of the label is the total play time from the loaded save data.
                profilewd.Text += "\n" + Program.game.GameSave.GameData.TotalPlayTimeString;

                profilewd.Visible = true;
            }
        }

        #endregion

        #region Handle Input

        /// <summary>
        /// Responds to user input, accepting or cancelling the message box.
        /// </summary>
        public override void HandleInput()
        {
            bool showSecretButton;

            // Do we have secret awards to show or hide?
            showSecretButton = Program.game.GameSave.GameData.mapsUnlocked >= GameStorage.SaveGameData.NUM_MAPS;

            ShowWindow("Credits", showSecretButton);

            // Trophies are disabled in trial mode.
            EnableMenuEntry("Trophies", !Guide.IsTrialMode);

            UpdateTrialModeState(Guide.IsTrialMode);

            CheckForLoadedGameState();

            // The credits shortcut works only while the Credits button is shown.
            if (showSecretButton &&
                InputManager.IsActionTriggered(controller, InputManager.Action.MainMenuCredits))
            {
                CreditsScreen cs = new CreditsScreen(controller, @"GUI/Credits");
                ScreenManager.AddScreen(cs);
                // Cue music.
                AudioManager.PlayCue("Continue");
            }

            base.HandleInput();
        }

        #endregion

        #region Handle Menu Actions

        /// <summary>
        /// Event handler for when the Play Game menu entry is selected.
        /// </summary>
        void ContinueMenuEntrySelected(object sender, EventArgs e)
        {
            // New Game also ends here once the save has been cleared.
            Program.game.ScreenManager.AddScreen(new ModeSelectScreen(controller));
        }

        private bool HasOptionToContinue
        {
            get
            {
                // Is this not zero.
                bool hasSavedGame = Program.game.GameSave.GameData.totalPlayTime != TimeSpan.Zero;

                // True when a save exists with play time or a save has been loaded, and never in
                // trial mode; for example IsSaved with zero play time and nothing loaded gives
                // false.
                hasSavedGame = ((Program.game.GameSave.IsSaved && hasSavedGame) ||
                    Program.game.GameSave.IsLoaded) &&
                    !Guide.IsTrialMode;

                return hasSavedGame;
            }
        }

        protected void NewGameMenuEntrySelected(object sender, EventArgs e)
        {
            // Asks for confirmation only when there is progress to lose and storage is allowed;
            // otherwise it clears straight away.
            if (!FileIO.Storage.Instance.UserRefusedStorage && HasOptionToContinue)
            {
                // Create our message, and hook its events.
                string message = "Are you sure you wish to clear the progress for this profile?";
                MessageBoxScreen mbs = new MessageBoxScreen(message, Program.game.LocalPlayerIndex);

                mbs.ScaleMessage(1.25f);

                mbs.SetCaption("CLEAR SAVED DATA");

                mbs.SetButtonText(MessageBoxScreen.ButtonMode.ONE, "Clear Data");
                mbs.SetButtonText(MessageBoxScreen.ButtonMode.TWO, "Cancel");

                // Only Accepted is hooked, so Cancel closes the box and leaves the save untouched.
                mbs.Accepted += new EventHandler<EventArgs>(ConfirmClearSaveGame);

                ScreenManager.AddScreen(mbs);
            }
            else
            {
                ConfirmClearSaveGame(sender, e);
            }
        }

        private void ConfirmClearSaveGame(object sender, EventArgs e)
        {
            GameStorage gameStorage = Program.game.GameSave;
            // Writes a new, empty SaveGameData under this controller's profile name, replacing the
            // stored progress.
            gameStorage.SaveGame(gameStorage.CreateProfileName(controller),
                new GameStorage.SaveGameData());

            // Go to Play Screen.
            ContinueMenuEntrySelected(sender, e);
        }

        /// <summary>
        /// Event handler for when the High Scores game menu entry is selected.
        /// </summary>
        void HighScoresGameMenuEntrySelected(object sender, EventArgs e)
        {
            HighscoreScreen highscoresScreen = new HighscoreScreen(controller);
            this.ScreenManager.AddScreen(highscoresScreen);
        }

        /// <summary>
        /// Save Game entry selected.
        /// </summary>
        private void SaveGameMenuEntrySelected(object sender, EventArgs e)
        {
            Program.game.SaveGame(true);
        }

        /// <summary>
        /// Load Game entry selected.
        /// </summary>
        private void LoadGameMenuEntrySelected(object sender, EventArgs e)
        {
            Program.game.LoadGame();
        }

        void TrophiesMenuEntrySelected(object sender, EventArgs e)
        {
            ScreenManager.AddScreen(new SpecialFeaturesScreen(controller));
        }

        void HelpMenuEntrySelected(object sender, EventArgs e)
        {
            ScreenManager.AddScreen(new HelpScreen(controller));
        }

        /// <summary>
        /// When the user cancels the main menu, ask if they want to exit the game.
        /// </summary>
        protected override void OnCancel()
        {
            string message = String.Empty;
            MessageBoxScreen confirmExitMessageBox;

            // Trial users get the purchase prompt with three buttons: button one exits and button
            // three starts the purchase confirmation.
            if (Guide.IsTrialMode)
            {
                confirmExitMessageBox = new PromptTrialModeUserScreen(purchase_game_perks_message, controller);

                confirmExitMessageBox.SetButtonMode(MessageBoxScreen.ButtonMode.THREE);
                confirmExitMessageBox.SetButtonText(MessageBoxScreen.ButtonMode.ONE, "Exit");
                
                confirmExitMessageBox.Accepted += new EventHandler<EventArgs>(ConfirmExitMessageBoxAccepted);
                confirmExitMessageBox.Button3Pressed +=
                    new EventHandler<EventArgs>((confirmExitMessageBox as PromptTrialModeUserScreen).
                    ConfirmPurchaseMessageBox);
            }
            else
            {
                // The full game gets a plain two-button exit confirmation.
                message = "Are you sure you want to exit?";

                confirmExitMessageBox = new MessageBoxScreen(message, controller);

                confirmExitMessageBox.ScaleMessage(1.25f);
                confirmExitMessageBox.SetButtonMode(MessageBoxScreen.ButtonMode.TWO);
                confirmExitMessageBox.Accepted += new EventHandler<EventArgs>(ConfirmExitMessageBoxAccepted);
            }

            ScreenManager.AddScreen(confirmExitMessageBox);
        }

        /// <summary>
        /// Event handler for when the user selects ok on the "are you sure
        /// you want to exit" message box.
        /// </summary>
        void ConfirmExitMessageBoxAccepted(object sender, EventArgs e)
        {
            // Ends the whole game, not just this screen.
            ScreenManager.Game.Exit();
        }

        #endregion
    }
}
