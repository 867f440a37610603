/*
 * Keeps an ordered list of screens, where the last entry is the topmost, and drives it once per
 * frame. Update first moves at most one waiting screen from a first-in, first-out queue onto the
 * stack. It then walks the stack from top to bottom, updating each screen, giving input to the
 * first active screen that wants it, and telling lower screens when a non-popup covers them. Draw
 * runs from bottom to top inside a saved render state, using a shared UI effect with a
 * virtual-resolution projection. Adding a screen places it by priority, loads its content once the
 * manager is initialized, and pauses rumble or audio for popups; removing it reverses this.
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

namespace ShooterGame
{
    /// <summary>
    /// The screen manager is a component which manages one or more GameScreen
    /// instances. It maintains a stack of screens, calls their Update method
    /// and Draw method when they are active, and deals with the logic of
    /// adding/removing screens and managing the associated transition
    /// animations.
    /// </summary>
    public class ScreenManager : DrawableGameComponent
    {
        // A default effect shared by all the screens. This saves
        // each screen having to bother loading their own local instance.
        public Effect UIEffect
        {
            // Null until LoadContent runs, which is why Draw checks it before setting the matrix.
            get;
            protected set;
        }

        // A queued item
        private GameScreen queuedScreen = null;

        // All the screens in the screen manager
        List<GameScreen> screens = new List<GameScreen>(8);
        /// <summary>
        /// A scratch list that is cleared and refilled each Update instead of being allocated anew.
        /// </summary>
        List<GameScreen> screensToUpdate = new List<GameScreen>(8);
        /// <summary>
        /// Screens waiting to be shown one at a time; the next one enters only after the previous
        /// queued screen has left the stack.
        /// </summary>
        List<GameScreen> screenQueue = new List<GameScreen>();

        // If we have been initialized yet... this allows new screens to be loaded
        // before the engine has been initialized
        bool isInitialized;

        // Enables trace for debugging purposes
        bool traceEnabled = false;
        /// <summary>
        /// When true, Update calls TraceScreens every frame.
        /// </summary>
        public bool TraceEnabled
        {
            get
            {
                return traceEnabled;
            }
            set
            {
                traceEnabled = value;
            }
        }

        /// <summary>
        /// Constructs a new screen manager component.
        /// </summary>
        public ScreenManager(Game game)
            : base(game)
        {}

        /// <summary>
        /// Initializes the screen manager component.
        /// Loading any content will not have begun yet.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // Set only after base.Initialize, which in XNA calls LoadContent; screens added before
            // this point are loaded by the loop in LoadContent rather than by AddScreen, so each
            // is loaded once.
            isInitialized = true;
        }


        /// <summary>
        /// Load your graphics content.
        /// </summary>
        protected override void LoadContent()
        {
            // Load content belonging to the screen manager.
            UIEffect = ContentAssembly.ThreadSafeContentManager.LoadContent<Effect>("Shaders/UserInterface");
            // The BasicEffect technique must be chosen before Draw sets MatrixTransform and the
            // screens draw with the effect.
            UIEffect.CurrentTechnique = UIEffect.Techniques["BasicEffect"];

            // Tell each of the screens to load their content.
            foreach (GameScreen screen in screens)
            {
                // These are the screens added before initialization, when AddScreen skipped
                // loading.
                screen.LoadContent();
            }
        }

        /// <summary>
        /// Unload your graphics content.
        /// </summary>
        protected override void UnloadContent()
        {
            // Tell each of the screens to unload their content.
            List<GameScreen> screensToUnload = new List<GameScreen>(this.screens);
            // A copy is walked so that a screen changing the list while it unloads cannot break
            // the loop.
            foreach (GameScreen screen in screensToUnload)
            {
                screen.UnloadContent();
            }
        }

        /// <summary>
        /// Exits all screens now.
        /// </summary>
        public void ExitAllScreens()
        {
            // Make a copy of the master screen list, to avoid confusion if
            // the process of deactivating one screen adds or removes others.
            foreach (GameScreen screen in GetScreens())
            {
                // ExitScreen lets each screen play its exit transition instead of being removed at
                // once; GetScreens supplies the copy that the comment above relies on.
                screen.ExitScreen();
            }
        }

        /// <summary>
        /// Allows each screen to run logic.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Make sure we have a queued item if there isn't one
            if ((queuedScreen != null && !screens.Contains(queuedScreen))
                || (queuedScreen == null && screenQueue.Count > 0))
            {
                // Runs when the current queued screen has left the stack or no queued screen is
                // set; for a queue of A then B, A is added now and B waits until A is removed.
                if (screenQueue.Count > 0)
                {
                    queuedScreen = screenQueue[0];
                    screenQueue.RemoveAt(0);
                    AddScreen(queuedScreen);
                }
                else
                {
                    // The last queued screen has gone and nothing else waits, so the reference is
                    // cleared and the condition stays false until QueueScreen adds more.
                    queuedScreen = null;
                }
            }

            // Make a copy of the master screen list, to avoid confusion if
            // the process of updating one screen adds or removes others.
            screensToUpdate.Clear();

            // Taken before any updates run, so screens added during this frame are first updated
            // next frame, and screens removed during it are dropped from the copy by RemoveScreen.
            foreach (GameScreen screen in screens)
                screensToUpdate.Add(screen);

            // While the game window is inactive, every screen is updated as if another screen had
            // focus, so none handles input.
            bool otherScreenHasFocus = !Game.IsActive;
            bool coveredByOtherScreen = false;

            // Loop as long as there are screens waiting to be updated.
            while (screensToUpdate.Count > 0)
            {
                // Pop the topmost screen off the waiting list.
                GameScreen screen = screensToUpdate[screensToUpdate.Count - 1];

                // Removing from the end walks from the topmost screen down.
                screensToUpdate.RemoveAt(screensToUpdate.Count - 1);

                // Update the screen.
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                if (screen.WantsInput)
                {
                    if (screen.ScreenState == ScreenState.TransitionOn ||
                        screen.ScreenState == ScreenState.Active)
                    {
                        // If this is the first active screen we came across,
                        // give it a chance to handle input.
                        if (!otherScreenHasFocus)
                        {
                            // Only the first active screen that wants input handles it; setting
                            // the flag denies input to every screen below it.
                            screen.HandleInput();
                            otherScreenHasFocus = true;
                        }

                        // If this is an active non-popup, inform any subsequent
                        // screens that they are covered by it.
                        if (!screen.IsPopup)
                        {
                            // Popups leave lower screens uncovered, so they stay visible; a screen
                            // with WantsInput false neither takes focus nor covers.
                            coveredByOtherScreen = true;
                        }
                    }
                }
            }

            // Print debug trace?
            if (traceEnabled)
                TraceScreens();

            base.Update(gameTime);
        }

        /// <summary>
        /// True when any screen on the stack is a popup, whether or not it pauses.
        /// </summary>
        public bool HasPopup()
        {
            foreach (GameScreen screen in screens)
            {
                if (screen.IsPopup)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Requires both flags on the same screen; a pause screen that is not a popup does not
        /// count.
        /// </summary>
        public bool HasPauseScreen()
        {
            foreach (GameScreen screen in screens)
            {
                if (screen.IsPopup && screen.IsPauseScreen)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Collects the names of all the screens, for debugging.
        /// </summary>
        void TraceScreens()
        {
            List<string> screenNames = new List<string>();

            foreach (GameScreen screen in screens)
                screenNames.Add(screen.GetType().Name);
        }

        /// <summary>
        /// Tells each screen to draw itself.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Update the loaded effect
            if (UIEffect != null)
            {
                // The top and bottom arguments are 0 and VirtualHeight, so y grows downward and
                // virtual pixel coordinates map onto the screen.
                Matrix projection = Matrix.CreateOrthographicOffCenter(0,
                    Globals.ScreenResolution.VirtualWidth, Globals.ScreenResolution.VirtualHeight, 0, -1, 1);
                // The half-unit shift is the usual Direct3D 9 texel-to-pixel alignment; because
                // XNA matrices multiply row vectors, it is applied before the projection.
                Matrix translation = Matrix.CreateTranslation(-0.5f, -0.5f, 0);
                UIEffect.Parameters["MatrixTransform"].SetValue(translation * projection);
            }
            // Render state is saved once around all screens, so changes made by any screen are
            // undone before the rest of the game draws.
            ContentAssembly.RenderStateManager.SaveRenderState();
            foreach (GameScreen screen in screens)
            {
                // List order is draw order, so higher screens draw over lower ones; hidden screens
                // are skipped but still receive Update.
                if (screen.ScreenState == ScreenState.Hidden)
                    continue;

                screen.Draw();
            }
            ContentAssembly.RenderStateManager.RestoreRenderState();
            base.Draw(gameTime);
        }

        public void QueueScreen(GameScreen screen)
        {
            // Unlike AddScreen, nothing happens until a later Update moves the screen onto the
            // stack.
            screenQueue.Add(screen);
        }
        /// <summary>
        /// Adds a new screen to the screen manager.
        /// </summary>
        public void AddScreen(GameScreen screen)
        {
            // Assigned before LoadContent so that loading can already reach the manager.
            screen.ScreenManager = this;
            // Cleared so that a screen added again after exiting does not start out as exiting.
            screen.IsExiting = false;

            // If we have a graphics device, tell the screen to load content.
            if (isInitialized)
            {
                screen.LoadContent();
            }
            // Popups stop rumble, and pause popups also pause all audio cues, which RemoveScreen
            // resumes.
            if (screen.IsPopup)
            {
                InputManager.ClearRumble();
                if (screen.IsPauseScreen)
                    AudioManager.PauseAllCues();
            }
            // Searches from the top for the first screen with priority less than or equal to the
            // new one and inserts above it, so equal priorities stack newest on top; with
            // priorities [0, 0, 5], adding a 0 lands at index 2, below the 5.
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                if (screens[i].Priority <= screen.Priority)
                {
                    screens.Insert(i + 1, screen);
                    return;
                }
            }
            // Every existing screen has a higher priority, so the new one goes to the bottom.
            screens.Insert(0, screen);
        }

        /// <summary>
        /// Removes a screen from the screen manager. You should normally
        /// use GameScreen.ExitScreen instead of calling this directly, so
        /// the screen can gradually transition off rather than just being
        /// instantly removed.
        /// </summary>
        public void RemoveScreen(GameScreen screen)
        {
            // If we have a graphics device, tell the screen to unload content.
            if (isInitialized)
            {
                screen.UnloadContent();
            }

            // Also removed from the update copy, so a screen removed during Update is not updated
            // again later in the same frame.
            screens.Remove(screen);
            screensToUpdate.Remove(screen);

            // Resumes only for a screen that both pauses and is a popup, matching the pause done
            // in AddScreen.
            if (screen.IsPopup && screen.IsPauseScreen)
                AudioManager.ResumeAllCues();
        }

        /// <summary>
        /// Finds the first screen of the given type.
        /// </summary>
        public GameScreen GetScreen(Type type)
        {
            foreach (GameScreen screen in screens)
            {
                // Matches the exact runtime type only, so subclasses are not found, and the lowest
                // matching screen on the stack is returned.
                if (screen.GetType() == type)
                    return screen;
            }
            return null;
        }
        /// <summary>
        /// Expose an array holding all the screens. We return a copy rather
        /// than the real master list, because screens should only ever be added
        /// or removed using the AddScreen and RemoveScreen methods.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            // Callers get a snapshot, so iterating it is unaffected by adds or removes made during
            // the loop.
            return screens.ToArray();
        }

    }
}
