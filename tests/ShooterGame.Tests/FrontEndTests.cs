/*
 * Drives the running game's front end from the main menu. Each test picks entries by their
 * description text with Choose, presses keys or virtual pad buttons, and waits for screens and
 * conditions with WaitForScreen and WaitFor. RunningGame.Window and RunningGame.Field read windows
 * and private fields. The tests share one running game and its save, so each one that changes
 * progress, credits or the paid state restores it in a finally block and ends on the main menu.
 * SetPaid(true) is always paired with BackToTrial.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using ContentAssembly;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace ShooterGame.Tests
{
    /// <summary>
    /// The screens of the front end, from the main menu, played with the keyboard and the stand-in controller.
    /// </summary>
    public partial class GameTests
    {
        /// <summary>
        /// SDL gamepad button numbers, as listed on VirtualGamePad.SetButton; the shoulders page
        /// through score filters, shared codes and help pages.
        /// </summary>
        private const int LeftShoulder = 9, RightShoulder = 10;

        /// <summary>
        /// The live save data of the running game: writes to it take effect in the game at once, so
        /// tests must put back whatever they change.
        /// </summary>
        private GameStorage.SaveGameData Progress
        {
            get { return game.Game.GameSave.GameData; }
        }

        /// <summary>
        /// Reads the menu's private menuEntries list and reports the entry with that name. A name
        /// that matches no entry throws KeyNotFoundException, so a renamed entry fails the test
        /// instead of reading as disabled.
        /// </summary>
        private static bool Enabled(MenuScreen menu, string name)
        {
            foreach (var entry in RunningGame.Field<List<WindowDef>>(menu, "menuEntries"))
                if (entry.Name == name) return entry.Enabled;
            throw new KeyNotFoundException(name);
        }

        /// <summary>
        /// The waits let the game update with the button down and then up, so one call gives
        /// exactly one press.
        /// </summary>
        private void PressPad(int button)
        {
            VirtualGamePad.SetButton(button, true);
            game.WaitFrames(2);
            VirtualGamePad.SetButton(button, false);
            game.WaitFrames(2);
        }

        private ModeSelectScreen ToModeSelect()
        {
            game.Choose(game.ToMainMenu(), "Start again from the first map.");
            return game.WaitForScreen<ModeSelectScreen>();
        }

        [Fact]
        public void ModeSelectLocksTheExtremesAndAsksTrialsToBuy()
        {
            var modes = ToModeSelect();
            Assert.False(Enabled(modes, "ChaosMode"));
            Assert.False(Enabled(modes, "BossRush"));

            // In trial, Survival first asks the player to buy. The prompt's cancel button reads
            // Continue, and Escape goes on to stage select, where only the first map is open.
            game.Choose(modes, "Survive wave after wave on a map of your choice.");
            var prompt = game.WaitForScreen<PromptTrialModeUserScreen>();
            Assert.Equal("Continue", RunningGame.Window(prompt, "TwoButton").GetWindowByName("CancelText").Text);
            game.Press(RunningGame.Escape);

            var stages = game.WaitForScreen<StageSelectScreen>();
            Assert.True(Enabled(stages, "Map01"));
            Assert.False(Enabled(stages, "Map02"));
            Assert.Equal("Choose your battlefield...", RunningGame.Window(stages, "MapDescription").Text);
            game.ToMainMenu();
        }

        [Fact]
        public void BuyingOpensTheWholeGame()
        {
            var menu = game.ToMainMenu();
            // Once paid, the game thanks the player and grants two credits; the wait below checks
            // both before anything else changes.
            SetPaid(true);
            try
            {
                // Bought: thanks and two credits; with every map taken, a trophy and the extremes
                game.WaitFor(() => Progress.thankedForPurchase && Progress.credits == 2, "the thanks for buying");
                Progress.mapsUnlocked = 4;
                Progress.totalPlayTime = System.TimeSpan.FromMinutes(1);
                // The trophy toast appears after the maps are set to four; it closes on its own,
                // and the longer wait lets it go before the menu beneath it is used.
                var toast = game.WaitForScreen<TrophyUnlockScreen>();
                Assert.Equal("GAME TROPHY UNLOCKED", RunningGame.Window(toast, "Title").Text);
                game.WaitFor(() => game.Top<TrophyUnlockScreen>() == null, "the toast to go", 15);

                game.Choose(menu, "Carry on where you left off.");
                var modes = game.WaitForScreen<ModeSelectScreen>();
                Assert.True(Enabled(modes, "ChaosMode"));
                Assert.True(Enabled(modes, "BossRush"));
                // Bought, the Conquest entry's label gains a "+".
                Assert.Equal("Conquest +", RunningGame.Window(modes, "Conquest").GetWindowByName("Text").Text);
                game.Choose(modes, "Take back the four maps one after the other.");
                var stages = game.WaitForScreen<StageSelectScreen>();
                Assert.True(Enabled(stages, "Map04"));
                // Enter confirms the selected map and leads to difficulty select.
                game.Press(RunningGame.Enter);
                game.WaitForScreen<DifficultySelectScreen>();
            }
            finally
            {
                // Clearing the save keeps the credits, maps and trophy from carrying into later
                // tests.
                BackToTrial();
                game.ToMainMenu();
                game.Game.GameSave.ClearData();
            }
        }

        [Fact]
        public void UpgradeShopSellsPerksForCredits()
        {
            var modes = ToModeSelect();
            game.Press('x');
            var shop = game.WaitForScreen<UpgradeScreen>();
            // The credits window shows "x" and the count; each counter shows perks bought out of
            // the most that can be bought.
            Assert.Equal("x0", RunningGame.Window(shop, "Credits").Text);
            Assert.Equal("0/3", RunningGame.Window(shop, "Spread").GetWindowByName("Counter").Text);
            Assert.Equal("0/2", RunningGame.Window(shop, "Vengeance").GetWindowByName("Counter").Text);

            // No credits: the insufficient funds box, and nothing bought
            game.Choose(shop, "A wider spread of shots...");
            // With no credits, buying opens the insufficient funds box and the counter stays at
            // 0/3.
            var box = game.WaitForScreen<MessageBoxScreen>();
            Assert.Equal("INSUFFICIENT FUNDS", RunningGame.Window(box, "Title").Text);
            game.Press(RunningGame.Enter);
            game.WaitFor(() => game.Top<MessageBoxScreen>() == null, "the box to close");
            Assert.Equal("0/3", RunningGame.Window(shop, "Spread").GetWindowByName("Counter").Text);

            // With two credits, Enter on the still-selected perk opens a confirmation box, and
            // Enter again buys it for one credit: credits go from 2 to 1 and the counter from 0/3
            // to 1/3.
            Progress.credits = 2;
            try
            {
                game.Press(RunningGame.Enter);
                game.WaitForScreen<MessageBoxScreen>();
                game.Press(RunningGame.Enter);
                game.WaitFor(() => RunningGame.Window(shop, "Spread").GetWindowByName("Counter").Text == "1/3", "the perk bought");
                Assert.Equal(1, Progress.credits);
                Assert.Equal(1, Progress.upgrades.weaponSpread);
            }
            finally
            {
                Progress.credits = 0;
                Progress.upgrades.weaponSpread = 0;
                game.ToMainMenu();
            }
        }

        [Fact]
        public void HighScoresFilterAndRefuseToShareInTrial()
        {
            game.Choose(game.ToMainMenu(), "See the best scores of every mode.");
            var scores = game.WaitForScreen<HighscoreScreen>();
            var first = RunningGame.Window(scores, "FilterName").Text;
            PressPad(RightShoulder);
            game.WaitFor(() => RunningGame.Window(scores, "FilterName").Text != first, "the next filter");
            PressPad(LeftShoulder);
            game.WaitFor(() => RunningGame.Window(scores, "FilterName").Text == first, "the filter back");

            // In trial, sharing gives a message box instead of the code screen.
            game.Press('x');
            var box = game.WaitForScreen<MessageBoxScreen>();
            Assert.StartsWith("Trial editions do not have", RunningGame.Window(box, "message").Text);
            game.Press(RunningGame.Enter);
            game.ToMainMenu();

            // Closed, the screen no longer hears of changes to the scores
            var changed = typeof(Highscores2.HighScoreStorage).GetField("HighscoresChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            game.WaitFor(() => changed.GetValue(Highscores2.HighScoreStorage.Instance) == null, "the screen to let go of the scores");
        }

        [Fact]
        public void BuyersShareTheirScoreAsACode()
        {
            var menu = game.ToMainMenu();
            SetPaid(true);
            try
            {
                game.Choose(menu, "See the best scores of every mode.");
                game.WaitForScreen<HighscoreScreen>();
                game.Press('x');
                var share = game.WaitForScreen<QRCodeScreen>();
                // The code texture is kept in ProceduralTextures under "$qrcode". Another score
                // puts a new texture object there, compared by reference, and the code window's
                // private _Background must then point at that same object.
                var first = ThreadSafeContentManager.ProceduralTextures["$qrcode"];
                PressPad(RightShoulder);
                game.WaitFor(() => ThreadSafeContentManager.ProceduralTextures["$qrcode"] != first, "the other score's code");
                game.WaitFor(() => RunningGame.Field<Texture2D>(RunningGame.Window(share, "QRCode"), "_Background") == ThreadSafeContentManager.ProceduralTextures["$qrcode"],
                    "the other score's code on screen");
            }
            finally
            {
                BackToTrial();
                game.ToMainMenu();
            }
        }

        [Fact]
        public void HelpTurnsItsPages()
        {
            game.Choose(game.ToMainMenu(), "How to play.");
            var help = game.WaitForScreen<HelpScreen>();
            Assert.Equal("<1 of 4>", RunningGame.Window(help, "PageNumber").Text);
            PressPad(RightShoulder);
            game.WaitFor(() => RunningGame.Window(help, "PageNumber").Text == "<2 of 4>", "the second page");
            Assert.True(RunningGame.Window(help, "Page1").Visible);
            Assert.False(RunningGame.Window(help, "Page0").Visible);
            game.ToMainMenu();
        }

        [Fact]
        public void CreditsRollOnceEveryMapIsTaken()
        {
            var menu = game.ToMainMenu();
            // Before every map is taken, 'x' opens nothing; the sleep gives the game time to react
            // before checking that no credits screen appeared.
            game.Press('x');
            Thread.Sleep(500);
            Assert.Null(game.Top<CreditsScreen>());

            Progress.mapsUnlocked = 4;
            try
            {
                // With four maps unlocked, the menu shows the credits button, and 'x' now opens
                // the credits.
                game.WaitFor(() => RunningGame.Window(menu, "Credits").Visible, "the credits button");
                game.Press('x');
                var credits = game.WaitForScreen<CreditsScreen>();
                var content = RunningGame.Window(credits, "Content");
                var start = content.Rect.Y;
                // The content window moving up by more than 30 shows that the credits are
                // scrolling.
                game.WaitFor(() => content.Rect.Y < start - 30, "the credits to roll");
            }
            finally
            {
                Progress.mapsUnlocked = 0;
                game.ToMainMenu();
            }
        }
    
        [Fact]
        public void SpecialFeaturesPlayCommentariesPagesAndMovies()
        {
            var menu = game.ToMainMenu();
            // Trophies stays disabled in trial and becomes enabled once the game is paid.
            Assert.False(Enabled((MenuScreen) menu, "Trophies"));
            SetPaid(true);
            try
            {
                game.WaitFor(() => Enabled((MenuScreen) menu, "Trophies"), "Trophies open to buyers");
                game.Choose(menu, "Trophies, commentaries and special features.");
                var features = game.WaitForScreen<SpecialFeaturesScreen>();
                Assert.Matches(@"^\d+/\d+$", RunningGame.Window(features, "TotalPoints").Text);
                Assert.True(RunningGame.Window(features, "Campaign").GetWindowByName("Status").Visible);

                game.Choose(features, "Commentary: Introduction.");
                var player = game.WaitForScreen<AudioPlayerScreen>();
                Assert.Equal("Introduction", RunningGame.Window(player, "Speaker").Text);
                // The commentary closes its player by itself when it ends.
                game.WaitFor(() => game.Top<AudioPlayerScreen>() == null, "the commentary to end");

                game.Choose(features, "The Ashlands.");
                game.WaitForScreen<PromptScreen>();
                game.Press(RunningGame.Escape);
                game.WaitFor(() => game.Top<PromptScreen>() == null, "the page to close");

                game.Choose(features, "Tips.");
                game.WaitForScreen<MoviePlayerScreen>();
                // The movie also closes its screen by itself; the wait is longer to let it play
                // through.
                game.WaitFor(() => game.Top<MoviePlayerScreen>() == null, "the movie to end", 30);
            }
            finally
            {
                BackToTrial();
                game.ToMainMenu();
                // Clearing the save removes whatever the feature screens recorded while the game
                // was paid.
                game.Game.GameSave.ClearData();
            }
        }
    }
}
