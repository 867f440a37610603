/*
 * Menu screen offering commentary tracks, an Ashlands prompt, a tips video and the player's trophy
 * status. LoadContent builds the menu from a GUI template with named handlers and fills trophy
 * icons and point totals from the save data, while HandleInput refreshes the profile line on every
 * call. Commentary entries toggle a single shared AudioPlayerScreen, which is closed when this
 * screen unloads.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using ContentAssembly;
using Microsoft.Xna.Framework.Graphics;

namespace ShooterGame
{
	internal class SpecialFeaturesScreen : MenuScreen
	{
		// Temporary member to save state at the end of the session - may not want this
		// to apply all the time
		private bool needToSaveGame;

		public SpecialFeaturesScreen(PlayerIndex playerIdx)
			: base(playerIdx)
		{
			ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black);
		}

		protected override void OnCancel()
		{
			ExitScreen();
            // A save is written only when the flag is set, the game is not a trial and a storage
            // device is available.
            if ((needToSaveGame) && (!Guide.IsTrialMode) && (FileIO.Storage.Instance.IsDeviceAvailable))
            {
                Program.game.SaveGame(false);
            }
		}

		#region Initialization

		public override void LoadContent()
		{
			// Keys are the handler names referenced from the GUI template, mapped to this screen's
			// selection methods.
			Dictionary<string, EventHandler<EventArgs>> handlerMap = new Dictionary<string, EventHandler<EventArgs>>();
			handlerMap.Add("onIntroduction", Selected_Introduction);
			handlerMap.Add("onDesigningTheGame", Selected_Design);
			handlerMap.Add("onAIDirector", Selected_Director);
			handlerMap.Add("onPerformance", Selected_Performance);
			handlerMap.Add("onLighting", Selected_Lighting);
			handlerMap.Add("onAshlands", Selected_Ashlands);
			handlerMap.Add("onTips", Selected_Tips);

			BuildFromTemplate("GUI/SpecialFeatures", handlerMap);
			// Icons are filled after the template is built, since RefreshIcons looks up template
			// windows by trophy name.
			RefreshIcons();

			base.LoadContent();
		}
		public override void UnloadContent()
		{
			base.UnloadContent();
			StopAudio();
		}
		public void RefreshIcons()
		{
			GameStorage.SaveGameData saveGameData = Program.game.GameSave.GameData;
			int earnedPoints = 0;
			int totalPoints = 0;

			// Each trophy key is also the name of its window, which is expected to hold Counter,
			// Status and Icon children.
			foreach (string windowName in TrophyTracker.TrophyMap.Keys)
			{
				TrophyTracker.Trophy trophy = TrophyTracker.TrophyMap[windowName];
				bool isUnlocked = saveGameData.TrophyUnlocked(trophy.id);
				totalPoints += trophy.points;
				if (isUnlocked)
				{
					earnedPoints += trophy.points;
				}

				WindowDef window = desktop.GetWindowByName(windowName);
				window.GetWindowByName("Counter").Text = trophy.points.ToString() + "p";
				// Status shows for locked trophies and Icon for unlocked ones, so only one of the
				// two is visible.
				window.GetWindowByName("Status").Visible = !isUnlocked;
				window.GetWindowByName("Icon").Visible = isUnlocked;
			}
			// Shown as earned over total, e.g. "30/100".
			desktop.GetWindowByName("TotalPoints").Text = earnedPoints.ToString() + "/" + totalPoints.ToString();
		}
		public void CheckForSignedInGamer()
		{
			// Reads the gamer signed in on this screen's controller; null shows "Guest".
			SignedInGamer gamer = Gamer.SignedInGamers[controller];
			WindowDef windowProfile = desktop.GetWindowByName("Profile");

			if (windowProfile != null)
			{
				if (gamer != null)
				{
					windowProfile.Text = "Profile: " + gamer.Gamertag;
				}
				else
				{
					windowProfile.Text = "Profile: Guest";
				}
				windowProfile.Text += "\n" + Program.game.GameSave.GameData.TotalPlayTimeString;
				windowProfile.Visible = true;
			}
		}

		public override void HandleInput()
		{
			// Runs on every input pass, keeping the profile name and play time current.
			CheckForSignedInGamer();

			base.HandleInput();
		}
		#endregion

		#region Handle Input

		protected override bool OnValidateEntry(int entryIndex)
		{
			return base.OnValidateEntry(entryIndex);
		}

		#endregion

		#region Helpers
		/// <summary>
		/// Works as a toggle: with no player open it adds one, a different cue restarts the open
		/// player with the new cue and title, and the cue already playing closes the player.
		/// </summary>
		private void PlayAudio(string name, string title)
		{
			AudioPlayerScreen screen = this.ScreenManager.GetScreen(typeof(AudioPlayerScreen)) as AudioPlayerScreen;
			if ((screen == null) || (name != screen.CueName))
			{
				if (screen != null)
				{
					screen.StopSound();
					screen.SetSpeaker(title);
					screen.CueName = name;
					screen.StartSound();
					return;
				}

				this.ScreenManager.AddScreen(screen = new AudioPlayerScreen(name, title));
				return;
			}
			if ((screen != null) && (name == screen.CueName))
			{
				screen.ExitScreen();
			}
		}
		private void StopAudio()
		{
			AudioPlayerScreen screen = this.ScreenManager.GetScreen(typeof(AudioPlayerScreen)) as AudioPlayerScreen;
			if (screen != null)
			{
				screen.ExitScreen();
			}
		}
		#endregion

		#region Event Handlers
		void Selected_Introduction(object sender, EventArgs e)
		{
			PlayAudio("Audio/Commentary/Introduction", "Introduction");
		}
		void Selected_Design(object sender, EventArgs e)
		{
			PlayAudio("Audio/Commentary/DesigningTheGame", "Designing The Game");
		}
		void Selected_Director(object sender, EventArgs e)
		{
			PlayAudio("Audio/Commentary/AIDirector", "A.I. Director");
		}
		void Selected_Performance(object sender, EventArgs e)
		{
			PlayAudio("Audio/Commentary/Performance", "Performance");
		}
		void Selected_Lighting(object sender, EventArgs e)
		{
			PlayAudio("Audio/Commentary/Lighting", "Lighting & Shading");
		}
		void Selected_Ashlands(object sender, EventArgs e)
		{
			AudioManager.PlayCue("Sort");
			// Ashlands opens a prompt screen and does not touch running commentary.
			ScreenManager.AddScreen(new PromptScreen("GUI/Ashlands", controller));
		}
		void Selected_Tips(object sender, EventArgs e)
		{
			// Commentary is stopped before the tips movie so the two audio sources do not overlap.
			StopAudio();
			ScreenManager.AddScreen(new MoviePlayerScreen(controller, "Textures/Videos/tips", "TipsCommentary", MoviePlayerScreen.ZoomMode.NONE));
		}
		#endregion

		/// <summary>
		/// Updates the tooltip
		/// </summary>
		/// <param name="entryIndex"></param>
		public override void UpdateToolTip(int entryIndex)
		{
			WindowDef tooltip = desktop.GetWindowByName("ToolTip");
			if (tooltip != null)
			{
				if (entryIndex >= 0)
				{
					string text = MenuEntries[entryIndex].Tooltip;
					// Entries 0 to 8 get the selected entry's trophy title in quotes above the
					// tooltip text.
					if ((entryIndex >= 0) && (entryIndex <= 8))
					{
						TrophyTracker.Trophy trophy = TrophyTracker.TrophyMap[SelectedMenuEntry.Name];
						// The title is looked up through SelectedMenuEntry.Name, not entryIndex.
						text = "\"" + trophy.titleName + "\"" + "\n\n" + text;
						text = WindowDef.WordWrapText(tooltip, text);
					}
					tooltip.Visible = true;
					tooltip.Text = WindowDef.WordWrapText(tooltip, text);
				}
				else
				{
					// A negative index hides the tooltip and clears its text.
					tooltip.Visible = false;
					tooltip.Text = string.Empty;
				}
			}
		}
	}
}
