/*
 * Round-trip checks of save games and the high score table through the running game's storage.
 * Each save or load call finishes later on another thread, so it is followed by a poll of
 * IsRunning or IsLoaded before any flag or data is read. Files land in the fixture's SaveFolder,
 * under a temporary data folder made new for each run. The high score test also damages the saved
 * file on purpose to make loads fail, and it restores the file afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FileIO;
using Highscores2;
using Microsoft.Xna.Framework;
using Xunit;

namespace ShooterGame.Tests
{
    /// <summary>
    /// Saves and high scores through the running game's storage worker and the storage device stand-in.
    /// </summary>
    public partial class GameTests
    {
        /// <summary>
        /// This polls every 5 ms for at most ten seconds, then asserts the condition once more.
        /// Unlike RunningGame.WaitFor, it does not check whether the game has faulted.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(5);
            Assert.True(done());
        }

        [Fact]
        public void SaveGameRoundTrips()
        {
            // No save is started until the storage device reports itself available.
            game.WaitFor(() => Storage.Instance.IsDeviceAvailable, "the storage device");
            var saves = game.Game.GameSave;
            var data = new GameStorage.SaveGameData { credits = 12, mapsUnlocked = 3, trophies = 5, totalPlayTime = TimeSpan.FromMinutes(90) };
            data.upgrades.weaponSpread = 2;

            saves.SaveGame("Tester.sav", data);
            WaitFor(() => !saves.IsRunning);
            Assert.True(saves.IsSaved);
            // The file text must not contain the field name "credits", so the data is not written
            // with readable field names.
            Assert.DoesNotContain("credits", File.ReadAllText(Path.Combine(game.SaveFolder, "Tester.sav")));

            // Clearing first means the values asserted below can only come from the file.
            saves.ClearData();
            saves.LoadGame("Tester.sav");
            WaitFor(() => !saves.IsRunning);
            Assert.True(saves.IsLoaded);
            Assert.Equal(12, saves.GameData.credits);
            Assert.Equal(3, saves.GameData.mapsUnlocked);
            Assert.Equal(5, saves.GameData.trophies);
            Assert.Equal(2, saves.GameData.upgrades.weaponSpread);
            Assert.Equal(TimeSpan.FromMinutes(90), saves.GameData.totalPlayTime);

            // A name that was never saved must set LoadFailed. The final ClearData leaves no save
            // data behind for later tests.
            saves.LoadGame("Nobody.sav");
            WaitFor(() => !saves.IsRunning);
            Assert.True(saves.LoadFailed);
            saves.ClearData();
        }
        private static Highscore Score(string tag, string type, int score, int daysAgo)
        {
            // The date is daysAgo days before now. The other arguments are fixed, so records
            // differ only in tag, mode, score and age.
            return new Highscore(DateTime.Now.AddDays(-daysAgo), tag, type, score, 0, false, string.Empty);
        }

        [Fact]
        public void HighScoreTableKeepsFiltersAndRoundTrips()
        {
            game.WaitFor(() => Storage.Instance.IsDeviceAvailable, "the storage device");
            var table = HighScoreStorage.Instance;
            table.ClearData();
            Assert.True(table.AddHighscore(Score("Ann", "Arcade", 500, 3)));
            table.AddHighscore(Score("Bob", "Arcade", 900, 2));
            table.AddHighscore(Score("Ann", "Conquest", 700, 1));
            table.AddHighscore(Score("Ann", "Arcade", 500, 0));

            // The same player, mode and score replaces the older record
            Assert.Equal(new[] { 900, 500 }, Array.ConvertAll(table.QueryHighscores(null, "Arcade", null, null, false, 22, null), h => h.Score));
            // Ann's second Arcade 500, from 0 days ago, replaced the one from 3 days ago. That
            // leaves 900 and 500 in Arcade, and Ann's 700 and 500 across modes.
            Assert.Equal(new[] { 700, 500 }, Array.ConvertAll(table.QueryHighscores("Ann", null, null, null, null, 22, null), h => h.Score));
            // With 800 in that position only Bob's 900 remains, so the value acts as a lower bound
            // on score.
            Assert.Equal(new[] { 900 }, Array.ConvertAll(table.QueryHighscores(null, null, null, 800, false, 22, null), h => h.Score));
            Assert.Equal(500, table.QueryMostRecent("Ann", null, false).Score);
            Assert.Null(table.QueryMostRecent("Ann", null, true));

            // At most 20 records a player keeps in one mode: the lowest goes
            for (var i = 0; i < 21; i++)
                table.AddHighscore(Score("Cid", "Chaos", 100 + i, 0));
            // Cid got 21 scores, 100 to 120. The 20 kept run from 120 down to 101, so the lowest
            // is last and 100 was dropped.
            var chaos = table.QueryHighscores("Cid", "Chaos", null, null, false, 40, null);
            Assert.Equal(20, chaos.Length);
            Assert.Equal(101, chaos[chaos.Length - 1].Score);

            table.SaveScores();
            WaitFor(() => !table.IsRunning);
            table.ClearData();
            table.LoadScores();
            // Loading is awaited through IsLoaded rather than IsRunning.
            WaitFor(() => table.IsLoaded);
            Assert.Equal(900, table.QueryHighscores(null, "Arcade", null, null, false, 1, null)[0].Score);
            Assert.Equal(20, table.QueryHighscores("Cid", null, null, null, false, 40, null).Length);

            // A table of another version fails to load and holds nothing; one cut short fails too
            var file = Path.Combine(game.SaveFolder, "HighScores.hscore");
            // The original bytes are restored in the finally block, whatever the asserts do.
            var saved = File.ReadAllBytes(file);
            try
            {
                var older = (byte[]) saved.Clone();
                // Changing only the first byte must make the load fail and leave the table empty.
                older[0] = 1;
                File.WriteAllBytes(file, older);
                table.LoadScores();
                WaitFor(() => !table.IsRunning);
                Assert.True(table.LoadFailed);
                Assert.Empty(table.QueryHighscores(null, null, null, null, null, 40, null));

                // Only the first half of the bytes is written.
                File.WriteAllBytes(file, saved[..(saved.Length/2)]);
                table.LoadScores();
                WaitFor(() => !table.IsRunning);
                Assert.True(table.LoadFailed);
            }
            finally
            {
                File.WriteAllBytes(file, saved);
            }
            table.ClearData();
        }
    }
}
