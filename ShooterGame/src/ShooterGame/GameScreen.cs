/*
 * Base class for the screens a ScreenManager runs. Each screen holds a window tree (the desktop)
 * built from a named template, a transition position that Update moves each frame, and flags that
 * control popups, input and priority. A subclass builds its desktop in LoadContent through
 * BuildFromTemplate, which loads content for every window in the tree. Draw then renders that tree
 * through the shared sprite batch in virtual-resolution coordinates. Exiting sets IsExiting, which
 * fires the Exiting event once and makes Update run the off-transition; UnloadContent disposes the
 * desktop.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ShooterGame
{
    public abstract class GameScreen
    {
        #region Properties

        /// <summary>
        /// Root of the window tree; it is null until a template is built, and the members that use
        /// it check for that.
        /// </summary>
        protected WindowDef desktop;

        public bool IsPopup { get; protected set; }

        public bool IsPauseScreen { get; set; }

        public TimeSpan TransitionOnTime
        {
            get { return transitionOnTime; }
            protected set { transitionOnTime = value; }
        }

        public TimeSpan TransitionOffTime
        {
            get { return transitionOffTime; }
            protected set { transitionOffTime = value; }
        }

        ScreenState screenState;

        public ScreenState ScreenState
        {
            get { return screenState; }
            protected set { screenState = value; }
        }

        public Effect CustomEffect { get; set; }

        bool isExiting;

        /// <summary>
        /// The Exiting event fires only on the change from false to true, so setting the property
        /// again while already exiting raises nothing.
        /// </summary>
        public bool IsExiting
        {
            get { return isExiting; }
            protected internal set
            {
                bool wasExiting = isExiting;

                isExiting = value;

                if( !wasExiting && value && Exiting != null )
                {
                    Exiting(this, EventArgs.Empty);
                }
            }
        }

        public bool WantsInput { get; set; }

        public bool AlwaysOnTop
        {
            // Priority 255 means always on top; setting this to false resets Priority to 0
            // whatever it was before.
            get { return Priority == 255; }
            set { Priority = (value) ? 255 : 0; }
        }

        public int Priority { get; set; }

        bool otherScreenHasFocus;

        public bool IsActive
        {
            get
            {
                // True only for a screen that takes input, while no other screen has focus and
                // this one is transitioning on or fully active.
                return WantsInput && !otherScreenHasFocus &&
                       (screenState == ScreenState.TransitionOn ||
                        screenState == ScreenState.Active);
            }
        }

        ScreenManager screenManager;

        public ScreenManager ScreenManager
        {
            get { return screenManager; }
            internal set { screenManager = value; }
        }

        TimeSpan transitionOnTime = TimeSpan.Zero;
        TimeSpan transitionOffTime = TimeSpan.Zero;
        /// <summary>
        /// 1 means fully transitioned off and 0 fully on, so a new screen starts off and moves
        /// toward 0.
        /// </summary>
        float transitionPosition = 1;

        #endregion

        #region Initialization

        public GameScreen()
        {
            IsPopup = false;
            IsPauseScreen = false;
            WantsInput = true;
            AlwaysOnTop = false;
            CustomEffect = null;
        }

        public virtual void LoadContent()
        {
        }

        public virtual void UnloadContent()
        {
            if( desktop != null )
                desktop.Dispose();
        }

        /// <summary>
        /// Loads content depth-first: the template itself, then each child in order, all with the
        /// same stream flag. A null template is ignored.
        /// </summary>
        protected internal void LoadTemplateContent(WindowDef tmpl, bool forceMemoryStream)
        {
            if( tmpl == null )
                return;

            tmpl.LoadContent(forceMemoryStream);

            for( int i = 0; i < tmpl.Children.Count; ++i )
            {
                WindowDef childTmpl = tmpl.Children[i];
                LoadTemplateContent(childTmpl, forceMemoryStream);
            }
        }

        /// <summary>
        /// Build a desktop from a template
        /// </summary>
        protected void BuildFromTemplate(string name)
        {
            BuildFromTemplate(name, false);
        }

        protected void BuildFromTemplate(string name, bool forceMemoryStream)
        {
            desktop = WindowDefLoader.LoadTemplate(name);
            LoadTemplateContent(desktop, forceMemoryStream);
        }
        #endregion

        #region Methods

        public void ShowWindow(string name, bool showme)
        {
            if( desktop != null )
            {
                WindowDef w = desktop.GetWindowByName(name);
                if( w != null )
                {
                    w.Visible = showme;
                    // Passes true when the window is hidden and false when it is shown, so its
                    // videos pause along with it.
                    w.PauseVideos(!w.Visible);
                }
            }
        }

        public void SetWindowText(string name, string text)
        {
            if( desktop != null )
            {
                desktop.SetWindowText(name, text);
            }
        }

        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Stored for IsActive, which reads it between updates.
            this.otherScreenHasFocus = otherScreenHasFocus;

            if( isExiting )
            {
                // If the screen is going away to die, it should transition off.
                screenState = ScreenState.TransitionOff;

                // An exiting screen always transitions off, and it removes itself from the
                // ScreenManager once the position reaches 1.
                if( !UpdateTransition(gameTime, transitionOffTime, 1) )
                {
                    // When the transition finishes, remove the screen.
                    ScreenManager.RemoveScreen(this);
                }
            }
            else if( coveredByOtherScreen )
            {
                // If the screen is covered by another, it should transition off.
                if( UpdateTransition(gameTime, transitionOffTime, 1) )
                {
                    // Still busy transitioning.
                    screenState = ScreenState.TransitionOff;
                }
                else
                {
                    // Transition finished!
                    screenState = ScreenState.Hidden;
                }
            }
            else
            {
                // Otherwise the screen should transition on and become active.
                if( UpdateTransition(gameTime, transitionOnTime, -1) )
                {
                    // Still busy transitioning.
                    screenState = ScreenState.TransitionOn;
                }
                else
                {
                    // Transition finished!
                    screenState = ScreenState.Active;
                }
            }
        }

        /// <summary>
        /// Helper for updating the screen transition position.
        /// </summary>
        bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            // How much should we move by?
            float transitionDelta;

            // A zero duration covers the whole range in one update. Otherwise each step is the
            // frame time divided by the duration: a 500 ms transition at about 16.7 ms per frame
            // moves about 0.033 per frame, finishing in roughly 30 frames.
            if( time == TimeSpan.Zero )
                transitionDelta = 1;
            else
                transitionDelta = (float)(gameTime.ElapsedGameTime.TotalMilliseconds /
                                          time.TotalMilliseconds);

            // Update the transition position.
            transitionPosition += transitionDelta * direction;

            // Did we reach the end of the transition?
            if( (transitionPosition <= 0) || (transitionPosition >= 1) )
            {
                // Once the position passes an end it is clamped to [0, 1], and false tells the
                // caller the transition has finished.
                transitionPosition = MathHelper.Clamp(transitionPosition, 0, 1);
                return false;
            }

            // Otherwise we are still busy transitioning.
            return true;
        }

        public virtual void HandleInput()
        {
        }

        /// <summary>
        /// Default draw call for GameScreens
        /// </summary>
        public virtual void Draw()
        {
            if( desktop != null )
            {
                // A desktop with video content is drawn with the manager's UI effect instead of
                // the screen's CustomEffect.
                Effect custom = desktop.HasVideoContent() ? ScreenManager.UIEffect : CustomEffect;
                DrawGameScreen(custom, null);
            }
        }

        protected void DrawGameScreen(Effect effect, WindowDef hasFocus)
        {
            if( desktop != null )
            {
                SpriteBatch sb = RenderManager.SpriteBatchRender;
                try
                {
                    // Deferred, non-premultiplied sprites use the resolution's scale matrix, so
                    // the desktop is laid out in virtual coordinates and scaled to the real
                    // screen.
                    sb.Begin(SpriteSortMode.Deferred,
                             BlendState.NonPremultiplied,
                             SamplerState.LinearClamp,
                             DepthStencilState.None,
                             RasterizerState.CullNone,
                             effect,
                             Globals.ScreenResolution.Scale);

                    // The whole virtual screen is passed as the area to draw into, and hasFocus is
                    // forwarded to the window tree.
                    desktop.Draw(new Rectangle(0, 0,
                                    Globals.ScreenResolution.VirtualWidth,
                                    Globals.ScreenResolution.VirtualHeight),
                                    sb, hasFocus);
                    sb.End();
                }
                catch( System.Exception e )
                {
                    throw( e );
                }
            }
        }

        public virtual void ExitScreen()
        {
            // Sets IsExiting, which raises Exiting, and asks the ScreenManager to remove the
            // screen straight away.
            IsExiting = true;
            ScreenManager.RemoveScreen(this);

            // With a non-zero off-transition, a black dissolve lasting that many seconds is
            // started.
            if( TransitionOffTime != TimeSpan.Zero )
            {
                ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, TransitionOffTime.TotalSeconds,
                                        Color.Black, Color.Black);
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Raised once, when IsExiting first becomes true.
        /// </summary>
        public event EventHandler Exiting;
        #endregion
    }
}
