using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using ContentAssembly;
using FileIO;
using Highscores2;
using Collision;
using Threading;

namespace ShooterGame
{
    public class Retribution : Game
    {
        private static int BLUR_BUFFER_WIDTH = 512;
        private static int BLUR_BUFFER_HEIGHT = 256;
        private static Vector2 BLUR_BUFFER_KERNEL = new Vector2(2.0f / BLUR_BUFFER_WIDTH, 2.0f / BLUR_BUFFER_HEIGHT);

        // graphics
        private GraphicsDeviceManager graphics;
        private GameStorage gameStorage;
        private ScreenManager screenManager;
        private EntityThreadBlock[] entityThreadBlocks;

        // render targets
        private RenderTarget2D currentRenderTarget;
        private RenderTarget2D compositeTarget;
        private RenderTarget2D[] blurRenderTargets;
        private Texture2D blurMaskTexture;
        private Effect compositorEffect;
        private Texture2D rimLightTexture;
        private RenderTargetCube EnvironmentMap;
        private Color EnvironmentColor;

        // InstancedModel with threaded instances and shadows
        private ContentAssembly.InstancedModelBatch instancedModelBatch;

        // world models
        private ContentAssembly.AnimatedModel stageModel;
        private ContentAssembly.AnimatedModel skyboxModel;
        private ContentAssembly.AnimatedModel stageOrbit;

        // the highscores data.
        private HighScoreManager highScoreManager;

        private List<Player> players;
        public GameStorage GameSave { get { return gameStorage; } }

        /// <summary>
        /// Returns the screen manager from the game's components.
        /// </summary>
        public ScreenManager ScreenManager { get { return screenManager; } }
        
        /// <summary>
        /// Returns whether or not the controller is connected, or if
        /// we're still waiting for the user to press Start.
        /// </summary>
        public bool ControllerConnected
        {
            get
            {
                bool status = InputManager.IsConnected(LocalPlayerIndex);
                status |= GameState == LocalGameState.PRESSSTART;
                return status;
            }
        }

        /// <summary>
        /// Returns if the screen is currently in focus.
        /// </summary>
        public bool NotInFocus
        {
            get { return Guide.IsVisible || !IsActive || !ControllerConnected; }
        }

        /// <summary>
        /// Returns true if the screen is not in focus,
        /// or if the user has requested a pause.
        /// </summary>
        public bool IsPaused
        {
            get { return NotInFocus || ScreenManager.HasPauseScreen(); }
        }

        /// <summary>
        /// Gets the highscore manager object.
        /// </summary>
        public HighScoreManager Highscores { get { return highScoreManager; } }

        /// <summary>
        /// Returns this player.
        /// </summary>
        public Player LocalPlayer { get { return players[0]; } }

        public PlayerIndex LocalPlayerIndex;
        public bool PlayerRefusedSignIn;

        private CollisionGrid collisionGrid;
        private List<Entity> spawnedEntities;

        public CollisionGrid Grid { get { return collisionGrid; } }
        public List<Entity> SpawnedEntities { get { return spawnedEntities; } }
        public bool EnemySpawnsAllowed { get; private set; }

        private float timeUntilNextSpawnCheck;

        /// <summary>
        /// Chained together quaternion of the player's motion.
        /// </summary>
        private Quaternion cameraChaseOrigin;

        /// <summary>
        /// Keeps track of how long the camera should be rumbling for.
        /// </summary>
        private float cameraRumbleTimer;
        private float cameraRumbleMaxTime;

        // HUD during gameplay
        private HUD hud;

        public HUD Hud { get { return hud; } }
        public LocalGameState GameState { get; set; }
        public LocalGameMode GameMode { get; set; }
        public int GameMapIndex { get; protected set; } 
        public bool IsLoading { get; protected set; } 
        public bool WasTrialMode { get; protected set; }
        
        public Retribution()
        {
            this.TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 30.0);

            graphics = new GraphicsDeviceManager(this);

            // use a custom content manager to allow thread safe loads.
            Content = new ThreadSafeContentManager(this.Services, "Content");

            Components.Add(new GamerServicesComponent(this));

            new Storage(this);
            Storage.Instance.StorageDeviceSelected += StorageDeviceSelected;
            Storage.Instance.StorageDeviceRefused += StorageDeviceRefused;

            gameStorage = new GameStorage(this);

            Attribute productAttribute = Attribute.GetCustomAttribute(typeof(
                global::ShooterGame.Program).Assembly,
                typeof(System.Reflection.AssemblyTitleAttribute));

            // create Highscores2 version.
            highScoreManager = new HighScoreManager(this);

            AudioManager.Initialize(this, "ttog.xgs", "Wave Bank.xwb", "Sound Bank.xsb");
            TrophyTracker.Initialize();

            // Initialize our basic threading system
            JobQueue queue = new JobQueue();

            // Screens manager
            screenManager = new ScreenManager(this);
            Components.Add(screenManager);


        }

        /// <summary>
        /// Unfortunately we have to use an event handler here, otherwise the
        /// strong and weak signin event handlers are called before we can
        /// even queue up the load game async operation. This requires careful
        /// timing so we don't start processing the storage container we have
        /// already queued.
        /// </summary>
        private void StorageDeviceSelected(object sender, EventArgs e)
        {
            Storage.Instance.StorageDeviceSelected -= StorageDeviceSelected;

            HighScoreStorage.Instance.LoadScores();

            // Now that we have a device selected, attempt to load the game data.
            LoadGame();
        }

        /// <summary>
        /// This event is called if the user has refused to pick a device
        /// to store data in. They can still play the game, but their stats
        /// will not be saved.
        /// </summary>
        private void StorageDeviceRefused(object sender, EventArgs e)
        {
            Storage.Instance.StorageDeviceRefused -= StorageDeviceRefused;

            string text = "No storage device selected.  High Scores and other Game Data will not be saved.";
            MessageBoxScreen msgScreen = new MessageBoxScreen(text, LocalPlayerIndex);
            msgScreen.ScaleMessage(1.25f);
            msgScreen.SetButtonMode(MessageBoxScreen.ButtonMode.ONE);

            // Display the info about not selecting a storage device.
            ScreenManager.AddScreen(msgScreen);
        }
        
        /// <summary>
        /// Event that is fired when the user has pressed start.
        /// </summary>
        public void PressStartScreenCallback(object sender, EventArgs e)
        {
            LocalPlayerIndex = (PlayerIndex)((PressStartScreen)sender).ControllerIndex;
            PlayerRefusedSignIn = false;
            FileIO.Storage.Instance.SetPlayerIndex(LocalPlayerIndex);

            screenManager.AddScreen(new MainMenuScreen(LocalPlayerIndex));

            GameState = LocalGameState.FRONTEND;
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // initialize the input manager
            InputManager.Initialize();

            Particle3D.ParticleManager.Initialize();

            graphics.SynchronizeWithVerticalRetrace = true;
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            graphics.PreferMultiSampling = true;
            graphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>(graphics_PreparingDeviceSettings);

            Globals.ScreenResolution = new Resolution(graphics, ScreenMode.tv480p, ScreenMode.tv720p);

            base.Initialize();
        }

        void graphics_PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            PresentationParameters pp = e.GraphicsDeviceInformation.PresentationParameters;
            pp.PresentationInterval = PresentInterval.One;
            pp.MultiSampleCount = 4;
        }
        
        protected void LoadCommonModels()
        {
            /* Load the dropzone model, which every enemy instance will need */
            Globals.dropZoneModel = ThreadSafeContentManager.LoadContent<ContentAssembly.InstancedModel>("Models/Items/DropZone");
            Globals.dropZoneModel.Initialize(Globals.GraphicDevice);
            Globals.dropZoneModel.SetRenderState("EnableCulling", false);
            Globals.dropZoneModel.SetRenderState("DepthBufferWriteEnable", false);

            /* Load the path ring model */
            Globals.pathRingModel = ThreadSafeContentManager.LoadContent<ContentAssembly.InstancedModel>("Models/PathRing");
            Globals.pathRingModel.Initialize(Globals.GraphicDevice);
            Globals.pathRingModel.SetRenderState("EnableCulling", false);
            Globals.pathRingModel.SetRenderState("DepthBufferWriteEnable", false);

            /* Load the target lock model */
            Globals.targetLockModel = ThreadSafeContentManager.LoadContent<ContentAssembly.InstancedModel>("Models/Items/TargetLock");
            Globals.targetLockModel.Initialize(Globals.GraphicDevice);
            Globals.targetLockModel.SetRenderState("EnableCulling", false);
            Globals.targetLockModel.SetRenderState("DepthBufferWriteEnable", false);
        }

        /// <summary>
        /// LoadContent is called when graphics resources need to be loaded. It is 
        /// the content of a level starting up gets done here. Unlike Initialize, 
        /// Draw can be called in between LoadContent calls.
        /// </summary>
        protected override void LoadContent()
        {
            Globals.GraphicDevice = graphics.GraphicsDevice;
            Globals.DefaultViewport = graphics.GraphicsDevice.Viewport;
            Globals.gameTime = new GameTime();
            WasTrialMode = Guide.IsTrialMode;

            JobQueue.Instance.Initialize();

            entityThreadBlocks = new EntityThreadBlock[JobQueue.Instance.ThreadCount * 4];
            for (int i = 0; i < entityThreadBlocks.Length; i++)
            {
                entityThreadBlocks[i] = new EntityThreadBlock();
            }
            
            ThreadSafeContentManager.LoadContent();
            PresentationParameters pp = graphics.GraphicsDevice.PresentationParameters;

            BLUR_BUFFER_WIDTH = Math.Max(pp.BackBufferWidth / 2, 512);
            BLUR_BUFFER_HEIGHT = Math.Max(pp.BackBufferHeight / 2, 256);
            BLUR_BUFFER_KERNEL = new Vector2(2.0f / BLUR_BUFFER_WIDTH, 2.0f / BLUR_BUFFER_HEIGHT);

            int msaa = graphics.GraphicsDevice.PresentationParameters.MultiSampleCount;

            currentRenderTarget = new RenderTarget2D(graphics.GraphicsDevice, 
                pp.BackBufferWidth, pp.BackBufferHeight, false, 
                SurfaceFormat.Color, DepthFormat.Depth24Stencil8, msaa,
                RenderTargetUsage.DiscardContents);

            blurRenderTargets = new RenderTarget2D[2];
            blurRenderTargets[0] = new RenderTarget2D(graphics.GraphicsDevice, 
                BLUR_BUFFER_WIDTH, BLUR_BUFFER_HEIGHT, false, 
                currentRenderTarget.Format, DepthFormat.Depth24Stencil8);
            blurRenderTargets[1] = new RenderTarget2D(graphics.GraphicsDevice, 
                BLUR_BUFFER_WIDTH, BLUR_BUFFER_HEIGHT, false, 
                currentRenderTarget.Format, DepthFormat.Depth24Stencil8);

            blurMaskTexture = ThreadSafeContentManager.LoadContent<Texture2D>("Textures/Effects/BlurMask");

            compositeTarget = new RenderTarget2D(graphics.GraphicsDevice,
                pp.BackBufferWidth, pp.BackBufferHeight, false,
                currentRenderTarget.Format, DepthFormat.Depth24Stencil8);

            compositorEffect = ThreadSafeContentManager.LoadContent<Effect>("Shaders/Compositor");

            ThreadSafeContentManager.ProceduralTextures["$CurrentRenderTarget"] = compositeTarget;
            ThreadSafeContentManager.ProceduralTextures["$BlurRenderTarget"] = blurRenderTargets[1];
            rimLightTexture = ThreadSafeContentManager.LoadContent<Texture2D>("Textures/Effects/RimLight");

            EnvironmentMap = new RenderTargetCube(base.GraphicsDevice, 64, false,
                SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            ThreadSafeContentManager.ProceduralTextures["$EnvironmentMap"] = EnvironmentMap;

            // setup common materials and models
            LoadCommonModels();
            Particle3D.ParticleManager.LoadContent();

            /* Shared render resources */
            RenderManager.SpriteBatchRender = new SpriteBatch(GraphicsDevice);
            instancedModelBatch = new ContentAssembly.InstancedModelBatch(graphics.GraphicsDevice);

            /* Fonts and on screen shield */
            Fonts.LoadContent();

            /* Start the game session with initial values */
            GameMode = LocalGameMode.ARCADE;
            GameState = LocalGameState.PRESSSTART;

            // Add the screens.
            screenManager.AddScreen(new SplashScreen());

            players = new List<Player>(GameUtil.MAX_PLAYERS);
            for (int i = 0; i < GameUtil.MAX_PLAYERS; i++)
            {
                players.Add(new Player());
            }

            // spawn enemies in the stage.
            spawnedEntities = new List<Entity>();

            collisionGrid = new CollisionGrid();
            collisionGrid.Initialize(
                new BoundingBox(new Vector3(-2500), new Vector3(2500)), 9);

            /* Stage loading */
            stageOrbit = new ContentAssembly.AnimatedModel();
            stageOrbit.Load("Maps/orbit", Globals.GraphicDevice);
            stageOrbit.StartAnim("Idle");

            // We're now whenever XNA is ready to go.
            IsLoading = true;

            // Queues loading.
            Storage.Instance.QueueAsyncTask(
                delegate()
                {
                    GameSpawn.Initialize();
                    BulletManager.Initialize();
                    IsLoading = false;
                }
                );
        }
        

        public void LoadMap(string name)
        {
            stageModel = new ContentAssembly.AnimatedModel();
            stageModel.Load("Maps/" + name + "/" + name, Globals.GraphicDevice);
            stageModel.StartAnim("Idle");

            skyboxModel = new ContentAssembly.AnimatedModel();
            skyboxModel.Load("Maps/" + name + "/skybox", Globals.GraphicDevice);
            skyboxModel.SetRenderState("DepthBufferWriteEnable", false);
            skyboxModel.SetRenderState("SourceBlend", Blend.SourceAlpha);
            skyboxModel.SetRenderState("DestinationBlend", Blend.One);
            skyboxModel.StartAnim("Idle");
            
            CreateEnvironmentMap();
        }

        protected override void UnloadContent()
        {
            JobQueue.Instance.ShutDown();

            Fonts.UnloadContent();
        }

        public void BeginSession(LocalGameMode mode, int mapIndex, int startWave)
        {
            RenderManager.BeginSession();

            screenManager.ExitAllScreens();
            screenManager.AddScreen(hud = new HUD());

            hud.UpdateScore(0, 0);
            hud.SetLives(0);
            hud.SetBombCount(0);
            hud.SetBoostCount(0);
            hud.SetShieldCount(0);
            hud.SetOverclockCount(0);

            /* Start the game session with initial values */
            GameMode = mode;
            GameState = LocalGameState.INGAME;
            GameMapIndex = mapIndex;

            /* Initialize the spawns for the upcoming map */
            string mapName = "Map" + (mapIndex + 1).ToString("00");
            LoadMap(mapName);
            GameSpawn.InitializeSequence(mapName, GameMode, startWave);
            
            // ensure that the shield manager and effects manager are started over
            BulletManager.Restart();
            Particle3D.ParticleManager.Reset();
            TrophyTracker.Restart();

            cameraChaseOrigin = Quaternion.Identity;
            cameraRumbleMaxTime = 1.0f;
            cameraRumbleTimer = 0.0f;
            collisionGrid.FlushGrid();

            EnemySpawnsAllowed = true;
            timeUntilNextSpawnCheck = 0;

            for (int i = 0; i < GameUtil.MAX_PLAYERS; i++)
            {
                players[i].PlayerNum = LocalPlayerIndex;
                players[i].Spawn(mode);
            }

            // and start it up
            ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0.0, 0.5, 1.25, Color.Black, Color.Black);
            

            GC.Collect();
        }

        public void AddPlayerHighScores()
        {
            Highscores.AddHighscore(players[0].PlayerNum, GameMode, 
                players[0].Highscore, GameSave.GetValorScore());
        }

        public bool IsReadyForMoreSpawns(bool forceRecompute)
        {
            if (forceRecompute || timeUntilNextSpawnCheck <= 0)
            {
                int numEnemies = 0;
                int numSubtypes;
           
                foreach (Entity entity in spawnedEntities)
                {
                    if (GameSpawn.AllEnemyTypes.ContainsKey(entity.GetType()))
                    {
                        numSubtypes = GameSpawn.AllEnemyTypes[entity.GetType()];
                        numEnemies += GameSpawn.MAX_AISPAWNS / numSubtypes;
                    }
                }

                EnemySpawnsAllowed = numEnemies < GameSpawn.MAX_AISPAWNS;
                timeUntilNextSpawnCheck = 1.0f;
            }

            return EnemySpawnsAllowed;
        }

        /// <summary>
        /// Use this to quickly hault the game and revert to the title.
        /// </summary>
        public void EndSession()
        {
            if (GameState == LocalGameState.FRONTEND)
                return;

            while (spawnedEntities.Count > 0)
            {
                Entity entity = spawnedEntities[spawnedEntities.Count - 1];
                SpawnPattern.SpawnPatternEvent.FreeEntity(entity);
            }

            instancedModelBatch.Clear();
            
            AudioManager.PopMusic();
            AudioManager.StopAllSounds();

            // Add the screens.
            screenManager.ExitAllScreens();
            screenManager.AddScreen(new MainMenuScreen(LocalPlayerIndex));
            screenManager.AddScreen(new ModeSelectScreen(LocalPlayerIndex, GameMode));
            screenManager.AddScreen(new StageSelectScreen(LocalPlayerIndex, GameMode));

            AddPlayerHighScores();

            // Save the highscore if this is a trial game. 
            // If the user is still in trial mode, this function does nothing.
            if (!Guide.IsTrialMode && Storage.Instance.IsDeviceAvailable)
            {
                // Save all game data, and show highscore screen if not conquest.
                SaveGame(GameMode != LocalGameMode.CONQUEST);
            }
            else if (GameMode != LocalGameMode.CONQUEST) 
            {
                // Show the highscore screen without saving since we're in 
                // trial mode or the user asked not to save the game.
                screenManager.AddScreen(new HighscoreScreen(LocalPlayerIndex));
            }
            
            GameState = LocalGameState.FRONTEND;
        }

        private void UpdateAI(float frametime)
        {
            if (spawnedEntities.Count <= 0)
                return;

            if (JobQueue.Instance.ThreadCount <= 0)
            {
                for (int i = spawnedEntities.Count - 1; i >= 0; i--)
                    spawnedEntities[i].UpdatePhysics(frametime);

                collisionGrid.UpdateGrid(spawnedEntities);

                for (int i = spawnedEntities.Count - 1; i >= 0; i--)
                    spawnedEntities[i].Think(frametime);
            }
            else
            {
                int multi = JobQueue.Instance.ThreadCount * 2;
                int block = spawnedEntities.Count / multi;

                for (int i = 0, offset = 0; i < multi; i++)
                {
                    if (i + 1 == multi) block = spawnedEntities.Count - block * (multi - 1);

                    if (block > 0)
                    {
                        entityThreadBlocks[i].Start = offset;
                        entityThreadBlocks[i].Count = block;
                        entityThreadBlocks[i].Frametime = frametime;

                        JobQueue.Instance.QueueAsyncTaskNoTrigger(entityThreadBlocks[i]);
                    }

                    offset += block;
                }

                JobQueue.Instance.WaitForThreads();

                collisionGrid.UpdateGrid(spawnedEntities);
            }
        }

        /// <summary>
        /// Updates the anything needed.
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Update(GameTime gameTime)
        {
            // Allows the game to exit
            if (NotInFocus || IsLoading)
            {
                if (GameState == LocalGameState.INGAME)
                {
                    bool isAutoPaused = !ControllerConnected ||
                        Guide.IsVisible || Guide.IsScreenSaverEnabled;
                    if (isAutoPaused && !ScreenManager.HasPauseScreen())
                        HUD.Pause(false);
                }

                InputManager.ClearRumble();

                // let base update our components.
                base.Update(gameTime);
                return;
            }

            /* Update Game Session Data */
            Globals.gameTime = gameTime;
            InputManager.Update();

            // Update our highscores.
            Highscores.Update(GameState == LocalGameState.INGAME);

            // Update our trophy tracker.
            if (TrophyTracker.UpdateTrophies() || 
                (!Guide.IsTrialMode && WasTrialMode))
            {
                // We're no longer in trial mode.
                WasTrialMode = Guide.IsTrialMode;
                if (!WasTrialMode && Storage.Instance.IsDeviceAvailable &&
                    GameState == LocalGameState.FRONTEND)
                {
                    SaveGame(false);
                }
            }

            if (GameState == LocalGameState.INGAME && !screenManager.HasPopup())
            {
                // update the play time.
                GameStorage.SaveGameData gameData = gameStorage.GameData;
                gameData.totalPlayTime += gameTime.ElapsedGameTime;
                gameStorage.GameData = gameData;

                /* Update Session Effects */
                Particle3D.ParticleManager.Update(Globals.FrameTime);
                RenderManager.Update(Globals.FrameTime);

                /* Spawn more AI */
                GameSpawn.Update();
                IsReadyForMoreSpawns(false);

                foreach (Player player in players)
                    player.Think(Globals.FrameTime);

                UpdateAI(Globals.FrameTime);
                BulletManager.Update();

                // Update any queued up async tasks (including IO).
                JobQueue.Instance.Update();

                // The way we free entities that have been killed or cleaned up
                for (int i = spawnedEntities.Count - 1; i >= 0; i--)
                {
                    Entity entity = spawnedEntities[i];
                    if (!entity.DeleteEntity) continue;

                    // remove them from the thread group
                    SpawnPattern.SpawnPatternEvent.FreeEntity(entity);
                }
                
                /* Update the player camera */
                float progress = MathHelper.Clamp(Globals.FrameTime * 0.8f, 0.1f, 1f);
                cameraChaseOrigin = Quaternion.Lerp(cameraChaseOrigin, players[0].Origin, progress);
                cameraRumbleTimer = Math.Max(cameraRumbleTimer - Globals.FrameTime, 0f);
                timeUntilNextSpawnCheck = Math.Max(timeUntilNextSpawnCheck - Globals.FrameTime, 0f);
            }

            ScreenEffect.Update(Globals.FrameTime);

            base.Update(gameTime);
        }

        public void SaveGame(bool showhighscore)
        {
            // do not save unless there is a storage device and the user wants to save
            if (!Storage.Instance.IsDeviceAvailable) return; 
            if (Storage.Instance.UserRefusedStorage) return;
            if (Guide.IsTrialMode) return;

            // This add screens to save the game data.
            screenManager.AddScreen(new SavingGameScreen(gameStorage, LocalPlayerIndex, showhighscore));
        }

        public void LoadGame()
        {
            // This function is only called after the storage device has been selected.
            // Make sure there is storage available, the user did not refuse it, and
            // the game is not in trial mode.
            if (!Storage.Instance.IsDeviceAvailable) return;
            if (Storage.Instance.UserRefusedStorage) return;
            if (Guide.IsTrialMode) return;

            // This add screens to load the game data.
            screenManager.AddScreen(new LoadingGameScreen(gameStorage, LocalPlayerIndex));
        }

        public void SpawnSuperBombScreenEffect()
        {
            // spawn a addition panel
            Effect screenEffect = compositorEffect.Clone();
            screenEffect.CurrentTechnique = screenEffect.Techniques["Distortion"];

            Texture2D BlurTexture = ThreadSafeContentManager.LoadContent<Texture2D>("Textures/Effects/ScreenDistortion");

            screenEffect.Parameters["BlurTexture"].SetValue(BlurTexture);
            screenEffect.Parameters["KernelSize"].SetValue(new Vector2(1.0f / BlurTexture.Width, 1.0f / BlurTexture.Height) * 0.25f);
            screenEffect.Parameters["ScrollTexCoord"].SetValue(new Vector2(0.0f, 0.25f));
            screenEffect.Parameters["TexCoordScale"].SetValue(new Vector2(0.5f, 0.5f));

            ScreenEffect.DrawEffect(
                BlendState.Additive, compositeTarget, screenEffect, null,
                0.20f, 1.00, 2.00, Color.White, Color.White);
            ScreenEffect.Dissolve(BlendState.Additive, 0.00, 0.00, 1.00, Color.White, Color.White);

            cameraRumbleTimer = cameraRumbleMaxTime = 2.5f;
        }

        /// <summary>
        /// Updates compositor shader to use a different kernel size for the underlying render target.
        /// </summary>
        /// <returns></returns>
        private void UpdateCompositorMatrix()
        {
            Viewport vp = Globals.ScreenResolution.ScreenViewport;

            Matrix halfPixelOffset = Matrix.CreateTranslation(-0.5f, -0.5f, 0.0f);
            Matrix orthographic = Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, -1, 1);
            compositorEffect.Parameters["MatrixTransform"].SetValue(halfPixelOffset * orthographic);
        }

        private void DrawSunRays(RenderTarget2D renderTarget,
            Texture2D renderReference)
        {
            BeginFrame(renderTarget);
            base.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1.0f, 0);

            // project the sun into 3D space, and then into screen coords.
            Vector3 lightProject = ContentAssembly.ModelUtil.LightDirection * 2500f * 4f;
            Vector4 lightScreenSpace = Vector4.Transform(lightProject, Globals.Camera.view * Globals.Camera.projection);

            // clamp the sun infinity to the projection matrix boundries
            float pos = Math.Abs(lightScreenSpace.W);
            Vector2 lightPoint = new Vector2(lightScreenSpace.X, lightScreenSpace.Y);
            GameUtil.LineIntersection(Vector2.Zero, lightPoint, new Vector2(-pos, -pos), new Vector2(pos, -pos), ref lightPoint);
            GameUtil.LineIntersection(Vector2.Zero, lightPoint, new Vector2(pos, -pos), new Vector2(pos, pos), ref lightPoint);
            GameUtil.LineIntersection(Vector2.Zero, lightPoint, new Vector2(pos, pos), new Vector2(-pos, pos), ref lightPoint);
            GameUtil.LineIntersection(Vector2.Zero, lightPoint, new Vector2(-pos, pos), new Vector2(-pos, -pos), ref lightPoint);

            // sun spot
            lightProject.X = lightPoint.X / lightScreenSpace.W * 0.5f + 0.5f;
            lightProject.Y = lightPoint.Y / lightScreenSpace.W * (-0.5f) + 0.5f;
            lightProject.Z = lightScreenSpace.Z / lightScreenSpace.W;

            // get the final viewport coords
            Viewport vp = Globals.ScreenResolution.ScreenViewport;

            compositorEffect.Parameters["ScreenLightPos"].SetValue(lightProject);
            compositorEffect.Parameters["SunSpotAspect"].SetValue(Globals.Camera.aspectRatio);
            UpdateCompositorMatrix();

            // draw the sunspot to the final composite target
            compositorEffect.CurrentTechnique = compositorEffect.Techniques["SunSpot"];
            RenderManager.DrawFullscreenQuad(ThreadSafeContentManager.White, 
                vp.Width, vp.Height, compositorEffect, EnvironmentColor, BlendState.Opaque);

            // draw the original render target overtop of only the skybox pixel
            BlendState blend = ContentAssembly.RenderStateManager.CreateBlendState(
                Blend.Zero, Blend.InverseSourceAlpha);
            RenderManager.DrawFullscreenQuad(renderReference, vp.Width, vp.Height, 
                null, Color.White, blend);

            EndFrame();
        }

        protected override void Draw(GameTime gameTime)
        {
            Globals.gameTime = gameTime;
            if (GameState == LocalGameState.INGAME)
            {
                DrawScene(gameTime, currentRenderTarget);

                // extract bloom and blur with a gaussian kernel.
                compositorEffect.CurrentTechnique = compositorEffect.Techniques["ExtractBloom"];
                compositorEffect.Parameters["KernelSize"].SetValue(BLUR_BUFFER_KERNEL);
                RenderManager.DrawFullscreenQuad(currentRenderTarget, blurRenderTargets[0], 
                    compositorEffect, Color.White, BlendState.Opaque);

                compositorEffect.CurrentTechnique = compositorEffect.Techniques["Blur"];
                compositorEffect.Parameters["KernelSize"].SetValue(BLUR_BUFFER_KERNEL);
                RenderManager.DrawFullscreenQuad(blurRenderTargets[0], blurRenderTargets[1], 
                    compositorEffect, Color.White, BlendState.Opaque);
                RenderManager.DrawFullscreenQuad(blurRenderTargets[1], blurRenderTargets[0], 
                    compositorEffect, Color.White, BlendState.Opaque);

                // slightly blur the current render target as well.
                compositorEffect.CurrentTechnique = compositorEffect.Techniques["Blur"];
                compositorEffect.Parameters["KernelSize"].SetValue(
                    new Vector2(4f / currentRenderTarget.Width, 
                        4f / currentRenderTarget.Height));
                RenderManager.DrawFullscreenQuad(currentRenderTarget, blurRenderTargets[1], 
                    compositorEffect, Color.White, BlendState.Opaque);

                // now combine the bloom buffer with the current scene
                compositorEffect.CurrentTechnique = compositorEffect.Techniques["FinalRender"];
                compositorEffect.Parameters["KernelSize"].SetValue(BLUR_BUFFER_KERNEL);
                compositorEffect.Parameters["BloomTexture"].SetValue(blurRenderTargets[0]);
                compositorEffect.Parameters["BlurTexture"].SetValue(blurRenderTargets[1]);
                compositorEffect.Parameters["BlurMaskTexture"].SetValue(blurMaskTexture);
                RenderManager.DrawFullscreenQuad(currentRenderTarget, compositeTarget, 
                    compositorEffect, Color.White, BlendState.Opaque);
                compositorEffect.Parameters["BloomTexture"].SetValue(null as Texture2D);
                compositorEffect.Parameters["BlurTexture"].SetValue(null as Texture2D);
                compositorEffect.Parameters["BlurMaskTexture"].SetValue(null as Texture2D);

                // draw sun rays. these go within three major steps: 
                // extrude the sun with no occlusion into a rendertarget,
                // draw the scene with the sun, but discard any pixels
                // which touch the original backbuffer. finally, bleed sun rays
                // out of the discarded pixels into the buffer.
                DrawSunRays(blurRenderTargets[0], currentRenderTarget);

                // now blur the rays and overlay them over the sun spot.
                Viewport vp = Globals.ScreenResolution.ScreenViewport;
                RenderManager.DrawFullscreenQuad(compositeTarget, vp.Width, vp.Height, 
                    null, Color.White, BlendState.Opaque);

                // draw particles.
                DrawParticles(true);

                Vector3 upDot = Vector3.Normalize(Globals.Camera.inv_view.Forward);
                float sunDot = Vector3.Dot(ContentAssembly.ModelUtil.LightDirection, upDot);
                sunDot = MathHelper.Clamp(sunDot * 2.0f, 0.0f, 1.0f);
                Color sunColor = new Color(sunDot, sunDot, sunDot, sunDot);

                UpdateCompositorMatrix();
                compositorEffect.CurrentTechnique = compositorEffect.Techniques["SunRays"];
                RenderManager.DrawFullscreenQuad(blurRenderTargets[0], vp.Width, vp.Height,
                    compositorEffect, sunColor, BlendState.Additive);

                BeginFrame(null);
                RenderManager.DrawWorldText();
                EndFrame();
            }
            else
            {
                base.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            }

            base.Draw(gameTime);
            
            // ensure the screen effects are drawn last.
            ScreenEffect.Draw(RenderManager.SpriteBatchRender);
        }

        /// <summary>
        /// Renders the current scene into a cube map, and calculates the final color
        /// of the environment, additively.
        /// </summary>
        protected void CreateEnvironmentMap()
        {
            int totalPixels = EnvironmentMap.Size * EnvironmentMap.Size;
            int[] textureData = new int[totalPixels];
            Vector3 environmentData = Vector3.Zero;

            // do each cube face
            for (int i = 0; i < 6; i++)
            {
                CubeMapFace face = (CubeMapFace)i;

                switch(face)
                {
                case CubeMapFace.PositiveX:
                    Globals.Camera.view = Matrix.CreateLookAt(Vector3.Zero, Vector3.Right, Vector3.Up);
                    break;
                case CubeMapFace.NegativeX:
                    Globals.Camera.view = Matrix.CreateLookAt(Vector3.Zero, Vector3.Left, Vector3.Up);
                    break;               
                case CubeMapFace.PositiveY:
                    Globals.Camera.view = Matrix.CreateLookAt(Vector3.Zero, Vector3.Up, Vector3.Backward);
                    break;
                case CubeMapFace.NegativeY:
                    Globals.Camera.view = Matrix.CreateLookAt(Vector3.Zero, Vector3.Down, Vector3.Forward);
                    break;
                case CubeMapFace.PositiveZ:
                    Globals.Camera.view = Matrix.CreateLookAt(Vector3.Zero, Vector3.Forward, Vector3.Up);
                    break;
                case CubeMapFace.NegativeZ:
                    Globals.Camera.view = Matrix.CreateLookAt(Vector3.Zero, Vector3.Backward, Vector3.Up);
                    break;
                }

                Globals.Camera.Configure(Globals.Camera.view, MathHelper.ToRadians(90.0f));

                // prepare the render target cube
                base.GraphicsDevice.SetRenderTarget(EnvironmentMap, face);
                base.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1.0f, 0);
                DrawSkyBox();

                // and extract the LDR color from it.
                base.GraphicsDevice.SetRenderTarget(null);
                EnvironmentMap.GetData(face, textureData);

                for (int j = 0; j < totalPixels; j++)
                {
                    environmentData.X += (textureData[j] & 0xFF) / 255.0f;
                    environmentData.Y += ((textureData[j] >> 8) & 0xFF) / 255.0f;
                    environmentData.Z += ((textureData[j] >> 16) & 0xFF) / 255.0f;
                }
            }

            // Clamp the final color if we have some super bright lights.
            float maxColor = Math.Max(environmentData.X, Math.Max(environmentData.Y, environmentData.Z));
            if (maxColor > 1.0f)
            {
                environmentData /= maxColor;
            }

            EnvironmentColor = new Color(environmentData);
            base.GraphicsDevice.SetRenderTarget(null);
        }

        protected void BeginFrame(RenderTarget2D renderTarget)
        {
            float realWidth = Globals.ScreenResolution.VirtualWidth;
            float realHeight = Globals.ScreenResolution.VirtualHeight;

            // The purpose of this method is to track the screen drawing size, for the
            // non-native resolutions. We need to set the base camera, before it gets
            // twisted into place to face the player.
            RenderManager.BeginRenderTarget(renderTarget);
            graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            Viewport vp;
            if (renderTarget == null)
            {
                // Copy my existing viewport, creating a new viewport with 
                // the coordinates scaled up to the native resolution screen.
                vp = new Viewport();
                vp.X = (int)(((Globals.ScreenResolution.VirtualWidth - realWidth) * 0.5) * Globals.ScreenResolution.Scale2Native.X);
                vp.Y = (int)(((Globals.ScreenResolution.VirtualHeight - realHeight) * 0.5) * Globals.ScreenResolution.Scale2Native.Y);
                vp.MaxDepth = 1f;
                vp.MinDepth = 0;
                vp.Width = (int)System.Math.Round(realWidth * Globals.ScreenResolution.Scale2Native.X);
                vp.Height = (int)System.Math.Round(realHeight * Globals.ScreenResolution.Scale2Native.Y);

                // Set the scaled up viewport, so that 3D drawings will be centered, but
                // scaled up to fit the native resolution.
                graphics.GraphicsDevice.Viewport = vp;
            }
            else
            {
                vp = graphics.GraphicsDevice.Viewport;
            }

            Globals.ScreenResolution.ScreenViewport = vp;

            /* Update to the camera's final orientation */
            float rumbler = (cameraRumbleTimer / cameraRumbleMaxTime) * 4.0f;
            Vector3 rumbleEffect = GameUtil.GetRandomVector(rumbler, rumbler, rumbler);
            float camDistance = 75f;

            Matrix camTransform = Matrix.CreateFromQuaternion(cameraChaseOrigin);
            camTransform = Matrix.CreateLookAt(camTransform.Forward * camDistance, rumbleEffect, camTransform.Up);
            Globals.Camera.Configure(camTransform, MathHelper.ToRadians(45f));
        }

        protected void EndFrame()
        {
            RenderManager.EndRenderTarget();
            graphics.GraphicsDevice.Viewport = Globals.DefaultViewport;
            Globals.ScreenResolution.ScreenViewport = Globals.DefaultViewport;
        }

        protected void DrawSkyBox()
        {
            // skip when the skybox is hidden for capture
            if (skyboxModel == null || (Globals.CaptureMode & CaptureFlags.NO_SKYBOX) != 0)
                return;

            if (!screenManager.HasPopup()) skyboxModel.Update(Globals.FrameTime, Matrix.Identity);
            skyboxModel.Draw(Globals.Camera.view, Globals.Camera.inv_view, Globals.Camera.projection);
        }

        protected void DrawWorldModel()
        {
            if (stageModel == null)
                return;
            
            if (!screenManager.HasPopup()) stageModel.Update(Globals.FrameTime, Matrix.Identity);
            stageModel.Draw(Globals.Camera.view, Globals.Camera.inv_view, Globals.Camera.projection);
        }

        protected void DrawWorldOrbit()
        {
            if (stageOrbit == null)
                return;
            // skip when the world orbit is hidden for capture
            if ((Globals.CaptureMode & CaptureFlags.NO_ORBIT) != 0)
                return;

            if (!screenManager.HasPopup()) stageOrbit.Update(Globals.FrameTime, Matrix.Identity);
            stageOrbit.Draw(Globals.Camera.view, Globals.Camera.inv_view, Globals.Camera.projection);
        }

        private void DrawPlayers()
        {
            // skip when the players are hidden for capture
            if ((Globals.CaptureMode & CaptureFlags.NO_PLAYER) != 0)
                return;

            instancedModelBatch.Begin(
                Globals.Camera.view, Globals.Camera.inv_view, Globals.Camera.projection);

            foreach (Player player in players)
                player.Draw(instancedModelBatch);

            instancedModelBatch.End();
        }

        private void DrawAIEntities()
        {
            // skip when the entities are hidden for capture
            if ((Globals.CaptureMode & CaptureFlags.NO_ENEMIES) != 0)
                return;
            
            instancedModelBatch.Begin(
                Globals.Camera.view, Globals.Camera.inv_view, Globals.Camera.projection);

            foreach (Entity entity in spawnedEntities)
                entity.Draw(instancedModelBatch);

            instancedModelBatch.End();
        }

        private void DrawBullets()
        {
            instancedModelBatch.Begin(
                Globals.Camera.view, Globals.Camera.inv_view, Globals.Camera.projection);

            BulletManager.Draw(instancedModelBatch);

            instancedModelBatch.End();
        }

        private void DrawParticles(bool postProcess)
        {
            instancedModelBatch.Begin(
                Globals.Camera.view, Globals.Camera.inv_view, Globals.Camera.projection);

            if (!postProcess)
                Particle3D.ParticleManager.Draw(instancedModelBatch);
            else
                Particle3D.ParticleManager.DrawPostProcess(instancedModelBatch);

            instancedModelBatch.End();
        }

        protected void DrawScene(GameTime gameTime, RenderTarget2D renderTarget)
        {
            BeginFrame(renderTarget);

            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1.0f, 0);
            
            DrawSkyBox();
            DrawWorldModel();

            DrawPlayers();
            DrawAIEntities();
            DrawBullets();

            DrawWorldOrbit();
            
            DrawParticles(false);

            EndFrame();
        }
    }
}
