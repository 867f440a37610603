/*
 * Plays whole sessions of each game mode by sending keys and pad buttons to the running game,
 * waiting on its state, screens and entity list between steps. BeginSession goes from the mode
 * select through the prompt and the stage select into play, and LeaveSession backs out through the
 * RETURN TO MAIN MENU box; each test plays between those two calls and ends at the main menu.
 * Bosses are brought down either by bomb damage queued on the game's thread or by placing the ship
 * before a landed boss's weak point and firing. Tests that buy the game or change progress put
 * trial mode back and clear the save in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Xunit;

namespace ShooterGame.Tests
{
    /// <summary>
    /// A session of each mode, played from the stage select with the keyboard.
    /// </summary>
    public partial class GameTests
    {
        /// <summary>
        /// Pad button that LeaveSession presses to open the leave box when no message box is up.
        /// </summary>
        private const int PadBack = 4;
        /// <summary>
        /// Raw key codes for game.KeyDown and game.Press; below, right ctrl bombs, left ctrl
        /// boosts, left shift shields and right shift held while firing overclocks.
        /// </summary>
        private const int LeftCtrl = 0x400000E0, LeftShift = 0x400000E1, RightCtrl = 0x400000E4, RightShift = 0x400000E5;

        /// <summary>
        /// LocalPlayer is read anew on each use, so this follows whichever player the current
        /// session has.
        /// </summary>
        private Player Ship
        {
            get { return game.Game.LocalPlayer; }
        }

        private Entity Boss()
        {
            // Runs on the game thread so the list is not read while the game changes it; gives the
            // first boss that is not null and not marked for deletion, or null.
            return game.OnGameThread(() => game.Game.SpawnedEntities.Find(entity => entity != null && entity.IsBoss && !entity.DeleteEntity));
        }

        /// <summary>
        /// Brings the boss down on the game's thread, as the player's super bombs do.
        /// </summary>
        private void BombTheBoss()
        {
            Entity boss = null;
            // Waits for a boss first, since the loop below would end at once if none had spawned
            // yet.
            game.WaitFor(() => (boss = Boss()) != null, "a boss", 120);
            while (Boss() != null)
            {
                // Taken into a local so the queued task damages this boss even if Boss() answers
                // differently when the task runs.
                var target = Boss();
                // Queued to the game's thread; the loop repeats this every 10 frames while any
                // live boss remains, so a boss that survives one blow takes another.
                FileIO.Storage.Instance.QueueMainTask(() => target.ApplyDamage(Ship, 100000, BulletManager.WeaponType.BOMB));
                game.WaitFrames(10);
            }
        }

        /// <summary>
        /// Shoots the landed boss down at its weak point with the ship's own fire, fully upgraded and overclocked: again
        /// and again the ship is placed in front of the weak point, facing it, and holds its aim up.
        /// </summary>
        private void ShootTheBoss()
        {
            AIBoss boss = null;
            // The weak-point placement below is only used once the boss reports an orbital height
            // of zero or less.
            game.WaitFor(() => (boss = Boss() as AIBoss) != null && boss.OrbitalHeight <= 0, "the boss to land", 120);
            // These Progress upgrades stay set after this method returns.
            Progress.upgrades.weaponRateOfFire = 2;
            Progress.upgrades.overdriveOverclock = 4;
            // Bounds the loop to 60 seconds; the Assert.Null after it fails if the boss is still
            // alive then.
            var clock = Stopwatch.StartNew();
            while (Boss() != null && clock.Elapsed < TimeSpan.FromSeconds(60))
            {
                // Set on the game's thread each round, because the ship drifts as it plays and
                // overclocked fire drains Extend.
                FileIO.Storage.Instance.QueueMainTask(() =>
                {
                    Ship.Origin = FacingWeakPoint(boss, 400);
                    Ship.Extend = 1000;
                });
                Send(RightShift, () => game.Hold(RunningGame.Up, 10));
            }
            Assert.Null(Boss());
        }

        /// <summary>
        /// The origin on the planet at the given distance beyond the boss's weak point, whose up faces the weak point.
        /// </summary>
        private static Quaternion FacingWeakPoint(AIBoss boss, float distance)
        {
            // outward is a unit direction from the planet's centre through a point distance beyond
            // the weak point, away from the boss's centre. With LinearOrigin (0,0,1000), weak
            // point (0,100,1000) and 400: (0,100,0) normalises to (0,1,0), times 400 gives
            // (0,400,0), added to the weak point gives (0,500,1000), which normalises to about
            // (0,0.447,0.894).
            var weakPoint = boss.WeakPointBounds.Center;
            var outward = Vector3.Normalize(weakPoint + Vector3.Normalize(weakPoint - boss.LinearOrigin)*distance);
            // Removes the weak point's component along outward, leaving a tangent direction toward
            // it. Continuing the example: the dot is about 938.9, so the weak point minus
            // (0,419.9,839.4) is (0,-319.9,160.6), normalising to about (0,-0.894,0.449).
            var up = Vector3.Normalize(weakPoint - outward*Vector3.Dot(weakPoint, outward));
            var frame = Matrix.Identity;
            // Right = Up × Backward gives a right-handed orthonormal frame whose Backward row
            // points inward; its rotation is the ship's origin on the planet.
            frame.Right = Vector3.Cross(up, -outward);
            frame.Up = up;
            frame.Backward = -outward;
            return Quaternion.CreateFromRotationMatrix(frame);
        }

        private void BeginSession(string modeTooltip, bool playsAtOnce = true)
        {
            // The mode is picked by its tooltip; a prompt screen comes first and Escape leaves it
            // for the stage select, where Enter takes the selected stage.
            game.Choose(ToModeSelect(), modeTooltip);
            game.WaitForScreen<PromptTrialModeUserScreen>();
            game.Press(RunningGame.Escape);
            game.WaitForScreen<StageSelectScreen>();
            game.Press(RunningGame.Enter);
            // Play has begun once the state is INGAME with at least one spawned entity;
            // playsAtOnce is false where a movie plays before the HUD appears.
            game.WaitFor(() => game.Game.GameState == LocalGameState.INGAME && game.Game.SpawnedEntities.Count > 0, "enemies in the session");
            if (playsAtOnce)
                game.WaitForScreen<HUD>();
        }

        private int Kills
        {
            // Asteroids and enemies both count, so shooting either one ends ShootUntilAKill.
            get { return Progress.asteroidsKilled + Progress.enemiesKilled; }
        }

        /// <summary>
        /// Fires all round, a second each way, until something is shot down.
        /// </summary>
        private void ShootUntilAKill()
        {
            var before = Kills;
            // i%4 turns the aim a quarter at a time, each held for 30; the loop ends at the first
            // new kill or after 90 seconds.
            int[] aims = { RunningGame.Up, RunningGame.Right, RunningGame.Down, RunningGame.Left };
            var clock = Stopwatch.StartNew();
            for (var i = 0; Kills == before && clock.Elapsed < TimeSpan.FromSeconds(90); i++)
            {
                game.Hold(aims[i%4], 30);
            }
            Assert.True(Kills > before, "nothing was shot down");
        }

        private void LeaveSession()
        {
            // A save (after a trophy, say) shows its own box for a moment, over the game or over the one Back opens
            MessageBoxScreen box = null;
            // Each pass waits out any save box, presses Back only if no message box is already up,
            // then takes the next message box; a save box makes the pass repeat, at most three
            // times, before the title is checked.
            for (var i = 0; i < 3 && (box == null || box is SavingGameScreen); i++)
            {
                game.WaitFor(() => game.Top<SavingGameScreen>() == null, "the save to end");
                if (game.Top<MessageBoxScreen>() == null)
                    PressPad(PadBack);
                box = game.WaitForScreen<MessageBoxScreen>();
            }
            Assert.Equal("RETURN TO MAIN MENU", RunningGame.Window(box, "Title").Text);
            game.Press(RunningGame.Enter);
            game.WaitFor(() => game.Game.GameState == LocalGameState.FRONTEND, "the end of the session");
        }

        [Fact]
        public void ArcadePlaysWavesUntilLeft()
        {
            BeginSession("Survive wave after wave on a map of your choice.");
            ShootUntilAKill();
            // A kill must give points and the wave counter must move on before the session is
            // left.
            game.WaitFor(() => game.Game.LocalPlayer.Highscore > 0, "points for the kill");
            game.WaitFor(() => GameSpawn.CurrentWave > 0, "the next wave");
            LeaveSession();
            // Leaving an arcade session leads to the high score screen.
            game.WaitForScreen<HighscoreScreen>();
            game.ToMainMenu();
        }

        [Fact]
        public void PlayerPausesUpgradesAndSpendsEnergy()
        {
            BeginSession("Survive wave after wave on a map of your choice.");
            try
            {
                game.Press(RunningGame.Escape);
                var pause = game.WaitForScreen<MessageBoxScreen>();
                Assert.Equal("PAUSED", RunningGame.Window(pause, "Title").Text);
                // While paused, holding 'd' must leave the ship's origin exactly as it was.
                var frozen = Ship.Origin;
                game.Hold('d', 15);
                Assert.Equal(frozen, Ship.Origin);
                game.Press(RunningGame.Enter);
                game.WaitFor(() => game.Top<MessageBoxScreen>() == null, "the game to resume");

                // 'x' opens the upgrade screen and Escape closes it.
                game.Press('x');
                game.WaitForScreen<UpgradeScreen>();
                game.Press(RunningGame.Escape);
                game.WaitFor(() => game.Top<UpgradeScreen>() == null, "the upgrades to close");

                // Movement
                var before = Ship.Origin;
                game.Hold('d', 15);
                Assert.NotEqual(before, Ship.Origin);

                // Bomb (half the energy bar), boost (a third) and shield (all of it)
                Ship.Extend = 1000;
                // From 1000, the bomb takes half and leaves 500; the boost then takes a third of
                // 1000, so 500 - 333 leaves 167.
                game.Press(RightCtrl);
                game.WaitFor(() => Ship.Extend == 500, "the bomb to be paid for");
                game.Press(LeftCtrl);
                game.WaitFor(() => Ship.Extend == 167, "the boost to be paid for");
                // With only 167 left, this press must not raise the shield, which costs the whole
                // bar.
                game.Press(LeftShift);
                Assert.False(Ship.ShieldActive);
                // The colour is sampled only once CanDamage is set, so the unshielded reading is
                // not tinted by the boost or the respawn glow.
                game.WaitFor(() => Ship.CanDamage, "the boost and the glow after the respawn to end");
                Ship.Extend = 1000;
                var unshielded = ColourAtTheShip();
                game.Press(LeftShift);
                game.WaitFor(() => Ship.ShieldActive && Ship.Extend == 0, "the shield");
                // The shield's glow adds yellow to the ship
                var shielded = ColourAtTheShip();
                // ToVector3 gives X red, Y green, Z blue; yellow shows as green up by more than
                // 0.02 and green gaining on blue.
                Assert.True(shielded.Y > unshielded.Y + 0.02f && shielded.Y - shielded.Z > unshielded.Y - unshielded.Z, "no glow: " + unshielded + " then " + shielded);

                // Overclocked fire burns energy as it shoots
                Ship.Extend = 1000;
                // Right shift is held while aiming up for 20, and some energy must be gone
                // afterwards.
                Send(RightShift, () => game.Hold(RunningGame.Up, 20));
                Assert.True(Ship.Extend < 1000, "overclock took no energy");
            }
            finally
            {
                // Leaves the session only if still in it, so a failure part way through still ends
                // at the main menu.
                if (game.Game.GameState == LocalGameState.INGAME)
                    LeaveSession();
                game.ToMainMenu();
            }
        }

        /// <summary>
        /// The mean colour of the last drawn frame in the middle of the screen, where the camera keeps the ship.
        /// </summary>
        private Vector3 ColourAtTheShip()
        {
            // The back buffer is read on the game thread; the 16x16 block starts 8 pixels left of
            // and above the centre, so on 1280x720 it covers 632..647 by 352..367.
            var pixels = game.OnGameThread(() =>
            {
                var size = game.Game.GraphicsDevice.PresentationParameters;
                var middle = new Color[16*16];
                game.Game.GraphicsDevice.GetBackBufferData(new Rectangle(size.BackBufferWidth/2 - 8, size.BackBufferHeight/2 - 8, 16, 16), middle, 0, middle.Length);
                return middle;
            });
            var sum = Vector3.Zero;
            foreach (var pixel in pixels)
                sum += pixel.ToVector3();
            // The mean of the 256 pixels, each channel from 0 to 1.
            return sum/pixels.Length;
        }

        private void Send(int key, Action whileHeld)
        {
            // The key is released in finally, so an action that throws does not leave it held.
            game.KeyDown(key);
            try
            {
                whileHeld();
            }
            finally
            {
                game.KeyUp(key);
            }
        }

        [Fact]
        public void ConquestTakesTheMapAndUnlocksTheNext()
        {
            // Conquest opens with a movie, so the HUD is not awaited at once; 'y' skips the movie.
            BeginSession("Take back the four maps one after the other.", false);
            // The opening movie can be skipped
            game.WaitForScreen<MoviePlayerScreen>();
            game.Press('y');
            game.WaitFor(() => game.Top<MoviePlayerScreen>() == null, "the movie to be skipped");

            // Lives to spare, so losing the ship does not end the session before the boss falls.
            Ship.Lives = 9;
            ShootUntilAKill();
            ShootTheBoss();
            // Taking the first map returns to the front end with one map unlocked and Map02
            // enabled on the stage select.
            game.WaitFor(() => game.Game.GameState == LocalGameState.FRONTEND, "the map to be taken", 30);
            Assert.Equal(1, Progress.mapsUnlocked);
            var stages = game.WaitForScreen<StageSelectScreen>();
            Assert.True(Enabled(stages, "Map02"));
            game.ToMainMenu();
        }

        [Fact]
        public void RealismEndsInGameOverAndTheHighScores()
        {
            BeginSession("One life, no mercy.");
            // Stand still in the thick of it until the ship is lost
            game.WaitFor(() => game.Game.GameState == LocalGameState.FRONTEND, "the game to be over", 240);
            var scores = game.WaitForScreen<HighscoreScreen>();
            Assert.Contains("Realism", RunningGame.Window(scores, "GameType").GetWindowByName("Text").Text);
            game.ToMainMenu();
        }

        [Fact]
        public void BoughtGameOpensChaosAndBossRush()
        {
            var menu = game.ToMainMenu();
            // Bought, with all four maps unlocked; the test waits until the game reports the save
            // written.
            SetPaid(true);
            try
            {
                Progress.mapsUnlocked = 4;
                Progress.totalPlayTime = TimeSpan.FromMinutes(1);
                game.WaitFor(() => game.Game.GameSave.IsSaved, "the purchase to be saved");
                foreach (var mode in new[] { "Every enemy at once. Unlocked with all four maps.", "One boss after the other. Unlocked with all four maps." })
                {
                    // Each mode is reached through the "Carry on" entry and then the mode select.
                    game.Choose(game.ToMainMenu(), "Carry on where you left off.");
                    game.Choose(game.WaitForScreen<ModeSelectScreen>(), mode);
                    game.WaitForScreen<StageSelectScreen>();
                    game.Press(RunningGame.Enter);
                    game.WaitFor(() => game.Game.GameState == LocalGameState.INGAME && game.Game.SpawnedEntities.Count > 0, "enemies");
                    // Boss rush passes when a boss falls and the wave counter rises; chaos passes
                    // once at least three entity types are spawned at once, null slots counting as
                    // Entity.
                    if (mode.StartsWith("One boss"))
                    {
                        var wave = GameSpawn.CurrentWave;
                        BombTheBoss();
                        game.WaitFor(() => GameSpawn.CurrentWave > wave, "the next boss wave");
                    }
                    else
                        game.WaitFor(() => new HashSet<Type>(Array.ConvertAll(game.Game.SpawnedEntities.ToArray(), e => e == null ? typeof(Entity) : e.GetType())).Count >= 3, "enemies of several kinds");
                    LeaveSession();
                }
            }
            finally
            {
                // Trial mode comes back and the save data is cleared so later tests start without
                // this progress.
                BackToTrial();
                game.ToMainMenu();
                game.Game.GameSave.ClearData();
            }
        }
    
        [Fact]
        public void EveryMapOfTheConquestEndsWithItsBoss()
        {
            SetPaid(true);
            try
            {
                Progress.totalPlayTime = TimeSpan.FromMinutes(1);
                game.WaitFor(() => game.Game.GameSave.IsSaved, "the purchase to be saved");
                foreach (var map in new[] { "Map02", "Map03", "Map04" })
                {
                    // Reset to 3 before each map; after Map04 is taken the count must read 4.
                    Progress.mapsUnlocked = 3;
                    game.Choose(game.ToMainMenu(), "Carry on where you left off.");
                    game.Choose(game.WaitForScreen<ModeSelectScreen>(), "Take back the four maps one after the other.");
                    var stages = game.WaitForScreen<StageSelectScreen>();
                    // menuEntries and selectedEntry are private to the stage select and read by
                    // reflection; Down is pressed at most four times, until the selected entry is
                    // the map.
                    for (var i = 0; i < 4 && RunningGame.Field<List<WindowDef>>(stages, "menuEntries")[RunningGame.Field<int>(stages, "selectedEntry")].Name != map; i++)
                        game.Press(RunningGame.Down);
                    game.Press(RunningGame.Enter);
                    game.WaitFor(() => game.Game.GameState == LocalGameState.INGAME, "the session on " + map);
                    // Lives to spare: this is about the bosses, not about surviving them
                    Ship.Lives = 9;
                    BombTheBoss();
                    game.WaitFor(() => game.Game.GameState == LocalGameState.FRONTEND, map + " to be taken", 60);
                }
                Assert.Equal(4, Progress.mapsUnlocked);
            }
            finally
            {
                // Trial mode first, then leave any unfinished session, so cleanup runs whether or
                // not the loop failed.
                BackToTrial();
                if (game.Game.GameState == LocalGameState.INGAME)
                    LeaveSession();
                game.ToMainMenu();
                game.Game.GameSave.ClearData();
            }
        }
    }
}
