/*
 * Map and difficulty menus for starting a local game. The stage screen builds four Map entries
 * from its template, enables those the save data marks as unlocked and refocuses the last map
 * played. In conquest mode it shows that map's story text. Confirming a map either starts the
 * session at once or, when the mode is conquest and all four maps are unlocked, opens
 * DifficultySelectScreen. That popup writes a starting wave back into the stage screen and starts
 * the session through it.
 */
#region Using Statements
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
#endregion

namespace ShooterGame
{
    /// <summary>
    /// The menu screen to choose specific maps.
    /// </summary>
    internal class StageSelectScreen : MenuScreen
    {
        /// <summary>
        /// Decides both the description shown and the mode passed to BeginSession.
        /// </summary>
        private LocalGameMode gameMode = 0;

        /// <summary>
        /// Indexed by the selected entry position, so there must be one text for each of positions
        /// 0 to 3.
        /// </summary>
        private static string[] conquestDescriptions = 
        {
                "The unstoppable army, known only as The Invasion has chosen this planet as their first target.  Our Intelligence forces have revealed that they plan to construct a stargate of some kind.  Prevent them from settling on this planet...",
                "Originally governed by competing corporate syndicates, this planet was later overtaken by the UMI in hopes to protect the last of humanities resources.  This planet's greatest resource was and still is its abundance of clean water.\n\nIt is the only other known planet that is remotely similar to Earth, but the UMI have prohibited human occupancy for the sake of preservation...",
                "Sam chooses to stay and fight, but Orbital Command isn't lifting a finger to help.  There is something special about Serec, something that drives the Invasion army to press on in spite of their losses.  The deceptively barren planet is showing signs of life, meaning there must be a highly desirable resource on the planet below...",
                "Based on early orbital observations, the surface appeared to be comprised primarily of volcanic rock and ash.  It wasn't until the events of Seizonrenda that the UMI discovered the real cause of its devastated appearance.\n\nMuch of the surface is covered by finely grained iron oxide dust, now believed to be the remnants of a great race that lived before mankind, descendants of the Omniscient Rector..."
        };

        /// <summary>
        /// Wave the session starts on. It stays 0 unless DifficultySelectScreen sets it.
        /// </summary>
        public int StartWave { get; set; }

        /// <summary>
        /// Constructor sets up the screen transition.
        /// </summary>
        public StageSelectScreen(PlayerIndex playerIdx, LocalGameMode mode)
            : base(playerIdx)
        {
            this.gameMode = mode;
            this.StartWave = 0;

            ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0.0, 0.0, 0.2, Color.Black, Color.Black);
        }

        /// <summary>
        /// Load graphics content for this screen.
        /// </summary>
        public override void LoadContent()
        {
            // Only template buttons whose Event is "onMapSelect" get the map-select handler.
            var handlers = new Dictionary<string, EventHandler<EventArgs>>()
            {
                { "onMapSelect", new EventHandler<EventArgs>(this.MapSelectMenuEntrySelected) }
            };

            BuildFromTemplate("GUI/StageSelect", handlers);

            //determine current level we're on, lock any maps unavailable to player
            int completion = Program.game.GameSave.GameData.mapsUnlocked;
            // Clamping to 0 keeps Map01 available even when the save holds a negative count.
            completion = Math.Max(completion, 0);

            for (int j = 0; j < GameStorage.SaveGameData.NUM_MAPS; j++)
            {
                // mapsUnlocked 1, for example, enables Map01 and Map02 and locks Map03 and Map04,
                // showing their Locked overlays.
                bool unlocked = (j <= completion);
                // The names are zero-padded: "Map01" to "Map04".
                this.EnableMenuEntry("Map" + (j + 1).ToString("00"), unlocked);
            }

            //select last map played
            this.SelectedMenuEntryIndex = Program.game.GameSave.GameData.lastMapPlayed;

            base.LoadContent();
        }

        /// <summary>
        /// Unload graphics content used by the game screen.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();
        }

        /// <summary>
        /// Updates the map description when the selected entry changes.
        /// </summary>
        public override void OnSelectionChanged()
        {
            // The base method refreshes the highlights first.
            base.OnSelectionChanged();

            WindowDef tmp = desktop.GetWindowByName("MapDescription");
            if (tmp != null)
            {
                switch (gameMode) {
                    case LocalGameMode.CONQUEST:
                        // Conquest shows the selected map's story text, wrapped to fit the window;
                        // every other mode shows a fixed prompt.
                        tmp.Text = WindowDef.WordWrapText(tmp, conquestDescriptions[this.SelectedMenuEntryIndex]);
                        break;
                    default:
                        tmp.Text = "Choose your battlefield...";
                        break;
                }
            }
        }

        /// <summary>
        /// Records the chosen map in the save data, then starts the game with the mode, map index
        /// and StartWave.
        /// </summary>
        public void BeginSession()
        {
            Program.game.GameSave.GameData.lastMapPlayed = this.SelectedMenuEntryIndex;
            Program.game.BeginSession(this.gameMode, this.SelectedMenuEntryIndex, this.StartWave);
        }

        /// <summary>
        /// The difficulty choice is offered only in conquest mode once mapsUnlocked reaches 4;
        /// otherwise the session starts directly at StartWave 0.
        /// </summary>
        private void MapSelectMenuEntrySelected(object sender, EventArgs e)
        {
            bool allMapsUnlocked = (Program.game.GameSave.GameData.mapsUnlocked >= GameStorage.SaveGameData.NUM_MAPS);

            if (allMapsUnlocked && gameMode == LocalGameMode.CONQUEST)
                this.ScreenManager.AddScreen(new DifficultySelectScreen(controller));
            else
                BeginSession();
        }
    }

    /// <summary>
    /// Popup menu whose entry index selects the starting wave for the StageSelectScreen beneath it.
    /// </summary>
    internal class DifficultySelectScreen : MenuScreen
    {
        // Constructor marks the screen as a popup.
        public DifficultySelectScreen(PlayerIndex playerIdx)
            : base(playerIdx) { this.IsPopup = true; }

        public override void LoadContent()
        {
            var handlers = new Dictionary<string, EventHandler<EventArgs>>()
            {
                { "onSelect", new EventHandler<EventArgs>(this.MenuEntrySelected) }
            };

            BuildFromTemplate("GUI/DifficultySelect", handlers);

            base.LoadContent();
        }

        public override void UnloadContent()
        {
            base.UnloadContent();
        }

        /// <summary>
        /// Looks up the StageSelectScreen, which must still be on the screen stack, and sets a
        /// starting wave of four per entry position. For example, entry index 2 starts at wave 8.
        /// The session is then begun through that screen, so lastMapPlayed is saved as well.
        /// </summary>
        private void MenuEntrySelected(object sender, EventArgs e)
        {
            StageSelectScreen prevScreen = (this.ScreenManager.GetScreen(typeof(StageSelectScreen))) as StageSelectScreen;
            prevScreen.StartWave = this.SelectedMenuEntryIndex * 4;
            prevScreen.BeginSession();
        }

        /// <summary>
        /// Closes the popup when the user cancels.
        /// </summary>
        protected override void OnCancel()
        {
            base.OnCancel();
        }
    }
}
