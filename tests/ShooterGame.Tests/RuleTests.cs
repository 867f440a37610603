/*
 * Exercises single game rules through the running game's own classes: paid and trial mode,
 * spawn-pattern parsing, saving, collision-grid queries, the job queue's wait, text wrapping, hit
 * and bomb rules and the QR code texture. Private members are reached by reflection. Work that
 * must run on the game thread goes through game.OnGameThread, with Record.Exception carrying any
 * failure back to the test thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ContentAssembly;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using SpawnPattern;
using Threading;
using Xunit;

namespace ShooterGame.Tests
{
    /// <summary>
    /// The rules the jobs rest on, through the running game's own classes.
    /// </summary>
    public partial class GameTests
    {
        /// <summary>
        /// Test code alone buys the game: the stand-in answers trial to everything else.
        /// </summary>
        internal static void SetPaid(bool paid)
        {
            // Guide's private static isTrialMode holds the opposite of paid.
            typeof(Guide).GetField("isTrialMode", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, !paid);
        }

        /// <summary>
        /// Unpaid again, as the game was at its start.
        /// </summary>
        private void BackToTrial()
        {
            SetPaid(false);
            // The game's WasTrialMode is set back as well, so the game also records that it was in
            // trial.
            typeof(Retribution).GetProperty("WasTrialMode").SetValue(game.Game, true);
        }

        [Fact]
        public void SpawnPatternLanguageReadsItsStatements()
        {
            game.WaitFor(() => game.Top<MainMenuScreen>() != null, "the main menu");

            // Statements are separated by ';' as key=value, with spaces allowed around '=';
            // origin=Identity reads as Quaternion.Identity.
            var e = SpawnPatternEvent.Parse("pattern=circle; spawn=AIWeaver; count = 5; delaytime=0.25; velocity=3; origin=Identity; colour=red");
            Assert.Equal(SpawnPattern.SpawnPattern.Circle, e.pattern);
            Assert.Equal(typeof(AIWeaver), e.spawn);
            Assert.Equal(5, e.count);
            Assert.Equal(0.25f, e.delaytime);
            Assert.Equal(3f, e.velocity);
            Assert.Equal(Quaternion.Identity, e.spawn_origin);

            // "Random Boss" picks a boss type; the random count must lie between 1 and twice the
            // type's AllEnemyTypes value, and "Random 1 2" gives a delay from 1 to 2.
            var random = SpawnPatternEvent.Parse("spawn=Random Boss; count=Random 2; delaytime=Random 1 2");
            Assert.Contains(random.spawn, GameSpawn.BossEnemyTypes.Keys);
            Assert.InRange(random.count, 1, Math.Max(1, GameSpawn.AllEnemyTypes[random.spawn]*2));
            Assert.InRange(random.delaytime, 1f, 2f);

            // An unknown pattern name throws ArgumentException or a type derived from it.
            Assert.ThrowsAny<ArgumentException>(() => SpawnPatternEvent.Parse("pattern=Zigzag"));
        }

        [Fact]
        public void TrialRefusesToSaveAndBuyingSaves()
        {
            var menu = game.ToMainMenu();
            game.WaitFor(() => FileIO.Storage.Instance.IsDeviceAvailable, "the storage device");
            // The save file is deleted first, so a file found later must be a new save.
            var save = Path.Combine(game.SaveFolder, game.Game.GameSave.CreateProfileName(PlayerIndex.One));
            File.Delete(save);

            game.Choose(menu, "Save your progress.");
            // After a second in trial, no save box may be up and no file written.
            System.Threading.Thread.Sleep(1000);
            Assert.Null(game.Top<SavingGameScreen>());
            Assert.False(File.Exists(save));

            // Bought: the game saves by itself, on the front end
            SetPaid(true);
            try
            {
                // Once bought, the save box appears without any input and the file exists after it
                // closes.
                game.WaitForScreen<SavingGameScreen>();
                game.WaitFor(() => File.Exists(save) && game.Top<SavingGameScreen>() == null, "the save");
            }
            finally
            {
                BackToTrial();
                game.ToMainMenu();
            }
        }

        private static Entity At(Quaternion origin)
        {
            // UpdateBounds sets AbsBounds from the 50-unit sphere and the origin.
            var entity = new Entity { Bounds = new BoundingSphere(Vector3.Zero, 50f), Origin = origin };
            entity.UpdateBounds();
            return entity;
        }

        [Fact]
        public void CollisionGridFindsWhatIsNearAndNoMore()
        {
            var grid = new Collision.CollisionGrid();
            grid.Initialize(new BoundingBox(new Vector3(-2500), new Vector3(2500)), 9);
            var here = new[] { At(Quaternion.Identity), At(Quaternion.Identity), At(Quaternion.Identity) };
            // Half a turn about Right, far from the three at Identity.
            var farSide = At(Quaternion.CreateFromAxisAngle(Vector3.Right, MathHelper.Pi));
            foreach (var entity in here)
                grid.SubmitEntity(entity);
            grid.SubmitEntity(farSide);

            // The limit of 10 lets all three near entities through but not the far one; a limit of
            // 2 returns exactly 2.
            var found = grid.QueryEntities(BoundingBox.CreateFromSphere(here[0].AbsBounds), 10);
            Assert.Equal(3, found.Data.Count);
            Assert.False(found.Data.Contains(farSide));
            // Each result set goes back through FreeHashSet once read.
            grid.FreeHashSet(found);

            found = grid.QueryEntities(BoundingBox.CreateFromSphere(here[0].AbsBounds), 2);
            Assert.Equal(2, found.Data.Count);
            grid.FreeHashSet(found);

            // After ClearGrid, even the far entity's own bounds find nothing.
            grid.ClearGrid();
            found = grid.QueryEntities(BoundingBox.CreateFromSphere(farSide.AbsBounds), 10);
            Assert.Equal(0, found.Data.Count);
            grid.FreeHashSet(found);
        }

        [Fact]
        public void WorkersAreWaitedForEvenAfterAnIdleWake()
        {
            // Instance is put back to the running queue right after the test queue is built, so
            // the game keeps using its own; the test queue's finalizer is suppressed.
            var running = JobQueue.Instance;
            var queue = new JobQueue();
            typeof(JobQueue).GetProperty("Instance").SetValue(null, running);
            GC.SuppressFinalize(queue);
            queue.Initialize();
            try
            {
                // Woken with nothing to do, each worker is left signalled as ready
                queue.TriggerWorkers();
                // Gives the woken workers time to go idle before the task is queued.
                Thread.Sleep(200);
                var done = false;
                // The delegate is wrapped in the private nested DelegateTask and queued without a
                // trigger; WaitForThreads must not return before its 300 ms end.
                queue.QueueAsyncTaskNoTrigger((ITask) Activator.CreateInstance(typeof(JobQueue).GetNestedType("DelegateTask", BindingFlags.NonPublic), new JobQueue.Task(() =>
                {
                    Thread.Sleep(300);
                    done = true;
                })));
                queue.WaitForThreads();
                Assert.True(done, "WaitForThreads returned before the task ended");
            }
            finally
            {
                // The test queue's workers are shut down even when the assert fails.
                queue.ShutDown();
            }
        }

        [Fact]
        public void TextWrapsEvenInAWindowNarrowerThanALetter()
        {
            game.WaitFor(() => game.Top<MainMenuScreen>() != null, "the main menu");
            // One pixel wide, narrower than any letter.
            var window = new WindowDef { Rect = new Rectangle(0, 0, 1, 20), Text = "ab cd" };
            // Run as a task with a 10-second limit, so a wrap that never ends fails the test
            // instead of hanging it.
            var wrap = System.Threading.Tasks.Task.Run(() => window.LoadContent(false));
            Assert.True(wrap.Wait(TimeSpan.FromSeconds(10)), "the wrap did not end");
            // Every letter must stay, in order, and a line break must fall inside a word.
            Assert.Equal("abcd", window.Text.Replace("\n", "").Replace(" ", ""));
            Assert.Contains("a\nb", window.Text);
        }

        [Fact]
        public void HitsAndBombsKeepTheirRules()
        {
            game.WaitFor(() => game.Top<MainMenuScreen>() != null, "the main menu");
            // The body runs on the game thread; any exception there, failed asserts included, is
            // returned and must be null.
            var failure = game.OnGameThread(() => Record.Exception(() =>
            {
                // The snake is hit on the first segment of its tail, beyond its head
                var snake = (AISnake) SpawnPatternEvent.AllocEntity(typeof(AISnake));
                snake.Spawn(Quaternion.Identity);
                var head = (BoundingSphere) typeof(AISnake).GetProperty("HeadBounds", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(snake);
                var tail = (Array) typeof(AISnake).GetField("tail", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(snake);
                for (var i = 0; i < tail.Length; i++)
                {
                    var node = tail.GetValue(i);
                    // Node i is placed (i + 1) steps of head radius plus 50 along X from the head,
                    // with radius 10.
                    node.GetType().GetField("absbounds").SetValue(node, new BoundingSphere(head.Center + Vector3.UnitX*(head.Radius + 50)*(i + 1), 10));
                    // GetValue returns a boxed copy when the elements are value types, so the
                    // changed node is written back.
                    tail.SetValue(node, i);
                }
                snake.UpdateBounds();
                // A point at the first tail node's centre must hit the snake itself.
                Assert.Same(snake, snake.Intersects(head.Center + Vector3.UnitX*(head.Radius + 50), 1));
                SpawnPatternEvent.FreeEntity(snake);

                // The boss's hit surface is read from its mesh: on the placeholder's box, a sphere of one size through the corners
                // of each triangle
                var keeper = (AIGateKeeper) SpawnPatternEvent.AllocEntity(typeof(AIGateKeeper));
                var model = keeper.Model.GetGraphicsModel();
                // Spheres are built from the mesh named hit_surface; each radius must be within
                // 0.01 of the last one's.
                var spheres = Collision.SphereCollection.CreateFromModelMesh(model, model.Meshes.First(mesh => mesh.Name == "hit_surface"));
                Assert.All(spheres, sphere => Assert.Equal(spheres[spheres.Count - 1].Radius, sphere.Radius, 0.01f));
                SpawnPatternEvent.FreeEntity(keeper);

                // The shadow takes a blow that no one dealt on its shield
                var shadow = (AIShadow) SpawnPatternEvent.AllocEntity(typeof(AIShadow));
                var health = shadow.Health;
                // A blow with no attacker must leave the shadow's health unchanged.
                shadow.ApplyDamage(null, 1, BulletManager.WeaponType.PLASMAGUN);
                Assert.Equal(health, shadow.Health);
                SpawnPatternEvent.FreeEntity(shadow);

                // A super bomb clears the enemies' shots and leaves the player's
                var origin = Quaternion.CreateFromAxisAngle(Vector3.Right, 0.3f);
                var enemyShot = BulletManager.AllocBullet();
                var playerShot = BulletManager.AllocBullet();
                foreach (var shot in new[] { enemyShot, playerShot })
                {
                    shot.Spawn(origin);
                    shot.UpdateBounds();
                }
                enemyShot.Team = EntityTeam.TEAM_ENEMY;
                playerShot.Team = EntityTeam.TEAM_PLAYER;
                var bomb = (SuperBomb) SpawnPatternEvent.AllocEntity(typeof(SuperBomb));
                bomb.InitializeBomb(null, origin);
                bomb.Think(0.016f);
                Assert.True(enemyShot.DeleteEntity, "the enemy's shot survived the bomb");
                Assert.False(playerShot.DeleteEntity, "the player's shot went with the bomb");
                // All three are marked for deletion so none stays in play.
                enemyShot.DeleteEntity = playerShot.DeleteEntity = bomb.DeleteEntity = true;
            }));
            Assert.Null(failure);
        }

        [Fact]
        public void QrCodeHoldsTheScoreLink()
        {
            game.WaitFor(() => game.Top<MainMenuScreen>() != null, "the main menu");
            var screen = new QRCodeScreen(PlayerIndex.One);
            // BuildQRCode is private; its texture is registered as "$qrcode" among the procedural
            // textures and removed once taken.
            typeof(QRCodeScreen).GetMethod("BuildQRCode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(screen, null);
            var texture = (Texture2D) ThreadSafeContentManager.ProceduralTextures["$qrcode"];
            ThreadSafeContentManager.ProceduralTextures.Remove("$qrcode");

            // One white module of border around a QR symbol of version 4 or more
            var size = texture.Width - 2;
            // A symbol has 17 + 4v modules for version v, so 33 at version 4; the width less 2
            // leaves out a one-module border on each side.
            Assert.True(size >= 33 && (size - 17)%4 == 0, "modules: " + size);
            var pixels = new Color[texture.Width*texture.Height];
            texture.GetData(pixels);
            // Symbol coordinates move by one past the border, at one pixel a module: module (0,0)
            // is pixel (1,1).
            Func<int, int, bool> dark = (x, y) => pixels[(y + 1)*texture.Width + x + 1] == Color.Black;

            // The three finder patterns: a dark ring of 7, a light ring of 5, a dark core of 3
            foreach (var corner in new[] { new Point(0, 0), new Point(size - 7, 0), new Point(0, size - 7) })
            {
                Assert.True(dark(corner.X, corner.Y) && dark(corner.X + 6, corner.Y + 6), "outer ring at " + corner);
                Assert.False(dark(corner.X + 1, corner.Y + 1), "light ring at " + corner);
                Assert.True(dark(corner.X + 3, corner.Y + 3), "core at " + corner);
            }
        }
    }
}
