using System;
using System.IO;
using System.Reflection;
using ContentAssembly;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using SpawnPattern;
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
            typeof(Guide).GetField("isTrialMode", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, !paid);
        }

        /// <summary>
        /// Unpaid again, as the game was at its start.
        /// </summary>
        private void BackToTrial()
        {
            SetPaid(false);
            typeof(Retribution).GetProperty("WasTrialMode").SetValue(game.Game, true);
        }

        [Fact]
        public void SpawnPatternLanguageReadsItsStatements()
        {
            game.WaitFor(() => game.Top<MainMenuScreen>() != null, "the main menu");

            var e = SpawnPatternEvent.Parse("pattern=circle; spawn=AIWeaver; count = 5; delaytime=0.25; velocity=3; origin=Identity; colour=red");
            Assert.Equal(SpawnPattern.SpawnPattern.Circle, e.pattern);
            Assert.Equal(typeof(AIWeaver), e.spawn);
            Assert.Equal(5, e.count);
            Assert.Equal(0.25f, e.delaytime);
            Assert.Equal(3f, e.velocity);
            Assert.Equal(Quaternion.Identity, e.spawn_origin);

            var random = SpawnPatternEvent.Parse("spawn=Random Boss; count=Random 2; delaytime=Random 1 2");
            Assert.Contains(random.spawn, GameSpawn.BossEnemyTypes.Keys);
            Assert.InRange(random.count, 1, Math.Max(1, GameSpawn.AllEnemyTypes[random.spawn]*2));
            Assert.InRange(random.delaytime, 1f, 2f);

            Assert.ThrowsAny<ArgumentException>(() => SpawnPatternEvent.Parse("pattern=Zigzag"));
        }

        [Fact]
        public void TrialRefusesToSaveAndBuyingSaves()
        {
            var menu = game.ToMainMenu();
            game.WaitFor(() => FileIO.Storage.Instance.IsDeviceAvailable, "the storage device");
            var save = Path.Combine(game.SaveFolder, game.Game.GameSave.CreateProfileName(PlayerIndex.One));
            File.Delete(save);

            game.Choose(menu, "Save your progress.");
            System.Threading.Thread.Sleep(1000);
            Assert.Null(game.Top<SavingGameScreen>());
            Assert.False(File.Exists(save));

            // Bought: the game saves by itself, on the front end
            SetPaid(true);
            try
            {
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
            var farSide = At(Quaternion.CreateFromAxisAngle(Vector3.Right, MathHelper.Pi));
            foreach (var entity in here)
                grid.SubmitEntity(entity);
            grid.SubmitEntity(farSide);

            var found = grid.QueryEntities(BoundingBox.CreateFromSphere(here[0].AbsBounds), 10);
            Assert.Equal(3, found.Data.Count);
            Assert.False(found.Data.Contains(farSide));
            grid.FreeHashSet(found);

            found = grid.QueryEntities(BoundingBox.CreateFromSphere(here[0].AbsBounds), 2);
            Assert.Equal(2, found.Data.Count);
            grid.FreeHashSet(found);

            grid.ClearGrid();
            found = grid.QueryEntities(BoundingBox.CreateFromSphere(farSide.AbsBounds), 10);
            Assert.Equal(0, found.Data.Count);
            grid.FreeHashSet(found);
        }

        [Fact]
        public void QrCodeHoldsTheScoreLink()
        {
            game.WaitFor(() => game.Top<MainMenuScreen>() != null, "the main menu");
            var screen = new QRCodeScreen(PlayerIndex.One);
            typeof(QRCodeScreen).GetMethod("BuildQRCode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(screen, null);
            var texture = (Texture2D) ThreadSafeContentManager.ProceduralTextures["$qrcode"];
            ThreadSafeContentManager.ProceduralTextures.Remove("$qrcode");

            // One white module of border around a QR symbol of version 4 or more
            var size = texture.Width - 2;
            Assert.True(size >= 33 && (size - 17)%4 == 0, "modules: " + size);
            var pixels = new Color[texture.Width*texture.Height];
            texture.GetData(pixels);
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
