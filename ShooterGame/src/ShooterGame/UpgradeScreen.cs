/*
 * Shows a menu of thirteen upgrade tracks, each with a counter of current level against maximum,
 * and lets the player spend one credit per level. Loading builds the menu from the GUI/Upgrade
 * template, then fills in credits, experience and counters from the save data. Selecting an entry
 * either reports too few credits or opens a confirmation box; accepting it raises the chosen
 * level, takes a credit and redraws the counters. The counter text also serves as the limit check,
 * because entry validation parses it back. A flag set on purchase decides whether leaving the
 * screen writes the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using ContentAssembly;
namespace ShooterGame
{
    /// <summary>
    /// Menu of upgrades; the selected entry index is the key that ties the menu, the confirmation
    /// box and the save data together.
    /// </summary>
    class UpgradeScreen : MenuScreen
    {
        // True if we need to update the save file on exit
        bool needToSaveGame = false;
        /// <summary>
        /// The constructor for the upgrade menu screen.
        /// </summary>
        /// <param name="playerIdx">
        /// Which controller to accept input from.
        /// </param>
        public UpgradeScreen(PlayerIndex playerIdx)
            :
            this(playerIdx, false)
        { }    
        /// <summary>
        /// The constructor for the upgrade menu screen.
        /// </summary>
        /// <param name="playerIdx">
        /// Which controller to accept input from.
        /// </param>
        public UpgradeScreen(PlayerIndex playerIdx, bool asPopup)
            : base(playerIdx)
        {
            ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black);
			
			// Only display background if this is a popup
			IsPopup = IsPauseScreen = asPopup;
        }
        protected override void OnCancel()
        {
            // The exit transition starts first, and the save follows only when a purchase was
            // made, the game is not a trial, a storage device is present and the game is on the
            // front end, so purchases made while in game are not written here.
            ExitScreen();
            // Only save if we are on the front-end or are in-game and NOT on trial mode
            if (needToSaveGame && !Guide.IsTrialMode
                && FileIO.Storage.Instance.IsDeviceAvailable && Program.game.GameState == LocalGameState.FRONTEND)
            {
                Program.game.SaveGame(false);
            }
        }       
        public override void LoadContent()
        {
			// Maps the template's event name to a handler; BuildFromTemplate uses this map to
			// attach MenuEntrySelected to the entries.
			System.Collections.Generic.Dictionary<string, EventHandler<EventArgs>> events =
				new System.Collections.Generic.Dictionary<string, EventHandler<EventArgs>>();
			events.Add("onItemSelect", MenuEntrySelected);
            // Must come before RefreshUpgrades, which looks up the windows this template creates
            // by name.
            BuildFromTemplate("GUI/Upgrade", events);

            // If we are ingame, we should do a few things
            if (Program.game.GameState == LocalGameState.INGAME)
            {
                // In game, the mat colour's alpha drops to 128 of 255, so the screen is drawn
                // about half transparent.
                desktop.Matcolor.A = 128;
                // A quarter-second exit transition applies only in game; front-end use keeps the
                // base class value.
                TransitionOffTime = TimeSpan.FromSeconds(0.25f);
            }

            // Update the upgrade screen
            RefreshUpgrades();

            // Call the base class to do the rest of the setup
            base.LoadContent();
        }


        public override void  UnloadContent()
        {
            base.UnloadContent();
        }
        /// <summary>
        /// Rewrites every label from the current save data, so it must run again after any change
        /// to credits or upgrade levels.
        /// </summary>
        public void RefreshUpgrades()
        {
            GameStorage.SaveGameData data = Program.game.GameSave.GameData;
            GameStorage.SaveGameData.Perks up = data.upgrades;

            // Update the upgrade buttons too
            desktop.GetWindowByName("Credits").Text = "x"+data.credits;
            // Below level 40 the XP label shows progress, for example 350 experience with 500
            // needed reads "350/500"; from level 40 upward it reads "limit reached".
            if (Program.game.GameSave.PlayerLevel < GameStorage.SaveGameData.PerkLimits.TOTALPERKS)
            {    
                int nextLevelXP = Program.game.GameSave.PlayerNextLevelXP;
                desktop.GetWindowByName("XP").Text = data.experience + "/" + nextLevelXP;
            }
            else
            {
                desktop.GetWindowByName("XP").Text = "limit reached";
            }
            // Each counter is written as "level/maximum", and OnValidateEntry parses that exact
            // form back; the maximums are 3, 3 and 2 for weapons, 4 for every overdrive, and 3, 3,
            // 2, 3, 3, 2 for augments.
            desktop.GetWindowByName("Spread").GetWindowByName("Counter").Text = up.weaponSpread + "/" + GameStorage.SaveGameData.PerkLimits.SPREAD;
            desktop.GetWindowByName("Energy").GetWindowByName("Counter").Text = up.weaponEnergy + "/" + GameStorage.SaveGameData.PerkLimits.ENERGY;
            desktop.GetWindowByName("RapidFire").GetWindowByName("Counter").Text = up.weaponRateOfFire + "/" + GameStorage.SaveGameData.PerkLimits.RATEOFFIRE;

            desktop.GetWindowByName("Boost").GetWindowByName("Counter").Text = up.overdriveBoost + "/" + GameStorage.SaveGameData.PerkLimits.BOOST;
            desktop.GetWindowByName("Bomb").GetWindowByName("Counter").Text = up.overdriveBomb + "/" + GameStorage.SaveGameData.PerkLimits.BOMB;
            desktop.GetWindowByName("Shield").GetWindowByName("Counter").Text = up.overdriveShield + "/" + GameStorage.SaveGameData.PerkLimits.SHIELD;
            desktop.GetWindowByName("Overclock").GetWindowByName("Counter").Text = up.overdriveOverclock + "/" + GameStorage.SaveGameData.PerkLimits.OVERCLOCK;

            desktop.GetWindowByName("Speed").GetWindowByName("Counter").Text = up.augmentSpeed + "/" + GameStorage.SaveGameData.PerkLimits.SPEED;
            desktop.GetWindowByName("Regen").GetWindowByName("Counter").Text = up.augmentRegen + "/" + GameStorage.SaveGameData.PerkLimits.REGEN;
            desktop.GetWindowByName("Score").GetWindowByName("Counter").Text = up.augmentScore + "/" + GameStorage.SaveGameData.PerkLimits.SCORE;
            desktop.GetWindowByName("Invincibility").GetWindowByName("Counter").Text = up.augmentInvincibility + "/" + GameStorage.SaveGameData.PerkLimits.INVINCIBILITY;
            desktop.GetWindowByName("Vortex").GetWindowByName("Counter").Text = up.augmentVortex + "/" + GameStorage.SaveGameData.PerkLimits.VORTEX;
            desktop.GetWindowByName("Vengeance").GetWindowByName("Counter").Text = up.augmentVengeance + "/" + GameStorage.SaveGameData.PerkLimits.VENGEANCE;
            
        }

        public override void HandleInput()
        {
            base.HandleInput();
        }

        /// <summary>
        /// Holds the index chosen in MenuEntrySelected until the confirmation box's Accepted event
        /// calls ConfirmUpgrade.
        /// </summary>
        private int upgradeItem = -1;

        private void ConfirmUpgrade(System.Object sender, EventArgs e)
        {
            // Upgrade this item, subtract credits
            GameStorage.SaveGameData data = Program.game.GameSave.GameData;
            // The cases assume the template lists entries in this order, the same order
            // RefreshUpgrades fills them: spread, energy, rapid fire, four overdrives, then six
            // augments.
            switch (upgradeItem)
            {
                case 0: data.upgrades.weaponSpread++; break;
                case 1: data.upgrades.weaponEnergy++; break;
                case 2: data.upgrades.weaponRateOfFire++; break;
                case 3: data.upgrades.overdriveBoost++; break;
                case 4: data.upgrades.overdriveBomb++; break;
                case 5: data.upgrades.overdriveShield++; break;
                case 6: data.upgrades.overdriveOverclock++; break;
                case 7: data.upgrades.augmentSpeed++; break;
                case 8: data.upgrades.augmentRegen++; break;
                case 9: data.upgrades.augmentScore++; break;
                case 10: data.upgrades.augmentInvincibility++; break;
                case 11: data.upgrades.augmentVortex++; break;
                case 12: data.upgrades.augmentVengeance++; break;
            }
            data.credits--;
            // Writes the changed data back to the save before RefreshUpgrades reads it again.
            Program.game.GameSave.GameData = data;
            // Marks the save as dirty so OnCancel will write it.
            needToSaveGame = true;
            RefreshUpgrades();


        }

        /// <summary>
        /// An entry is valid only while its level is below its maximum; "2/3" splits into "2" and
        /// "3" and passes, while "2/2" fails and blocks a purchase.
        /// </summary>
        protected override bool OnValidateEntry(int entryIndex)
        {
            string counter = MenuEntries[entryIndex].GetWindowByName("Counter").Text;
            string[] spl = counter.Split(new char[] { ' ', '/' });
            return int.Parse(spl[0]) < int.Parse(spl[1]);
        }

        private void MenuEntrySelected(System.Object sender, EventArgs e)
        {
            // Right, here we go
            GameStorage.SaveGameData data = Program.game.GameSave.GameData;
            // Do we have enough credits to buy an upgrade?
            if (data.credits <= 0)
            {
                // Nope!
                string msg = "You don't have enough credits to upgrade.\nKeep building experience to earn more credits...";
                // A single Ok button with no Accepted handler, so nothing changes when the player
                // has no credits.
                MessageBoxScreen messageBox = new MessageBoxScreen(msg, Program.game.LocalPlayerIndex);
				messageBox.ScaleMessage(1.25f);
				messageBox.SetCaption("INSUFFICIENT FUNDS");
                messageBox.SetButtonMode(MessageBoxScreen.ButtonMode.ONE);
                messageBox.SetButtonText(MessageBoxScreen.ButtonMode.ONE, "Ok");
                ScreenManager.AddScreen(messageBox);
            }
            else
            {
                // Stored here because the confirmation is answered later, after this handler has
                // returned.
                upgradeItem = SelectedMenuEntryIndex;
                // Confirm the upgrade
                string msg = MenuEntries[upgradeItem].Tooltip;
                // A tooltip ending in "..." becomes a question ending in "?" for the confirmation
                // text.
                msg = msg.Replace("...", "?");

                MessageBoxScreen messageBox = new MessageBoxScreen(msg, Program.game.LocalPlayerIndex);
				messageBox.ScaleMessage(1.25f);
				// The caption combines the entry name with "Upgrade" and is upper-cased; an entry
				// named Spread gives "UPGRADE SPREAD".
				messageBox.SetCaption(("Upgrade " + MenuEntries[upgradeItem].Name).ToUpper());
                messageBox.SetButtonText(MessageBoxScreen.ButtonMode.ONE, "Upgrade");
                messageBox.SetButtonText(MessageBoxScreen.ButtonMode.TWO, "Cancel");
                messageBox.ContinueCue = "MenuUpgrade";
                // The purchase happens only if the player accepts; Cancel leaves credits and
                // levels untouched.
                messageBox.Accepted += ConfirmUpgrade;
                ScreenManager.AddScreen(messageBox);
            }
        }

    }
}
