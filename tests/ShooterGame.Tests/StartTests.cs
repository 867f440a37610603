/*
 * Startup checks and the closing exit for the one running game. xunit builds a single RunningGame
 * fixture for the class and passes it in through the constructor. GameTestOrderer runs
 * StartsToTheMainMenu first and LeavesByExit last, so every test between finds the game already
 * past the press-start screen, and the last one ends the game.
 */
using System.Collections.Generic;
using Xunit;

namespace ShooterGame.Tests
{
    /// <summary>
    /// The jobs of the running game, in one class so that they share the one game and run in order.
    /// </summary>
    [TestCaseOrderer("ShooterGame.Tests.GameTestOrderer", "ShooterGame.Tests")]
    public partial class GameTests : IClassFixture<RunningGame>
    {
        private readonly RunningGame game;

        public GameTests(RunningGame game)
        {
            this.game = game;
        }

        private static List<string> VisibleEntries(MenuScreen menu)
        {
            var names = new List<string>();
            // The non-public menuEntries list is read by reflection, and the names keep the list's
            // order, so the assertion below checks order as well as membership.
            foreach (var entry in RunningGame.Field<List<WindowDef>>(menu, "menuEntries"))
                if (entry.Visible) names.Add(entry.Name);
            return names;
        }

        [Fact]
        public void StartsToTheMainMenu()
        {
            game.WaitForScreen<PressStartScreen>();
            Assert.Equal(1280, game.Game.GraphicsDevice.PresentationParameters.BackBufferWidth);
            Assert.Equal(720, game.Game.GraphicsDevice.PresentationParameters.BackBufferHeight);

            game.Press(RunningGame.Escape);
            var menu = game.WaitForScreen<MainMenuScreen>();
            // A trial has no Continue
            Assert.Equal(new[] { "NewGame", "HighScores", "SaveGame", "LoadGame", "Trophies", "Help", "Exit" }, VisibleEntries(menu));
            Assert.Equal("Start again from the first map.", RunningGame.Window(menu, "ToolTip").Text);

            // From NewGame, Down lands on HighScores. Up goes back to NewGame, and a second Up
            // wraps round to Exit, the last entry, which shows the menu wraps at the top.
            game.Press(RunningGame.Down);
            game.WaitFor(() => RunningGame.Window(menu, "ToolTip").Text == "See the best scores of every mode.", "the highlight on High Scores");
            game.Press(RunningGame.Up);
            game.Press(RunningGame.Up);
            game.WaitFor(() => RunningGame.Window(menu, "ToolTip").Text == "Leave the game.", "the highlight on Exit");
            // This moves the highlight off Exit. Choose later walks down by tooltip, so it does
            // not depend on where the highlight is left here.
            game.Press(RunningGame.Down);
        }

        [Fact]
        public void LeavesByExit()
        {
            // ToMainMenu comes first, since an earlier test may have left a session or another
            // screen on top.
            game.Choose(game.ToMainMenu(), "Leave the game.");
            var prompt = game.WaitForScreen<PromptTrialModeUserScreen>();
            Assert.Equal("Exit", RunningGame.Window(prompt, "ThreeButton").GetWindowByName("OkText").Text);

            game.Press(RunningGame.Enter);
            // HasExited is the completion of the task running Main, so this waits for Main to
            // return.
            game.WaitFor(() => game.HasExited, "the game to end");
        }
    }
}
