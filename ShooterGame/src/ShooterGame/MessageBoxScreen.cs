/*
 * Shows a modal popup with a word-wrapped message, an optional text or image caption and one of
 * three button layouts, and turns Ok, Back or Marketplace input into events. The setter methods
 * only store their values, and LoadContent applies them to the GUI/MessageBox template windows, so
 * they must be called before it runs. SetButtonText is the one setter that also updates a template
 * that is already loaded. HandleInput closes the screen before it raises Accepted, Cancelled or
 * Button3Pressed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using ContentAssembly;

namespace ShooterGame
{
    class MessageBoxScreen : GameScreen
    {
        /// <summary>
        /// The integer values double as indexes into the text window names in ApplyButtonText (ONE
        /// picks OkText, TWO CancelText, THREE Button3Text). HandleInput compares modes with &gt;=,
        /// so each mode also accepts the inputs of the modes below it, and NONE accepts none.
        /// </summary>
        public enum ButtonMode
        {
            NONE = -1,
            ONE = 0,
            TWO = 1,
            THREE = 2,
        }

        protected PlayerIndex Controller;
        protected string Message;
        protected string Caption;
        protected bool ImageCaption;
        protected ButtonMode Mode;
        /// <summary>
        /// Label for each button, keyed by the mode whose index names the text window; the
        /// constructor fills in the defaults.
        /// </summary>
        protected Dictionary<ButtonMode, string> ButtonText;
        /// <summary>
        /// Uses the WindowDef.Textalign values: 0 left, 1 right, 2 centred.
        /// </summary>
        protected int Alignment;
        protected float MessageScale;

        #region Properties

        public string ContinueCue { get; set; }
        public string CancelCue { get; set; }

        #endregion

        #region Events

        public event EventHandler<EventArgs> Accepted;
        public event EventHandler<EventArgs> Cancelled;
        public event EventHandler<EventArgs> Button3Pressed;

        #endregion

        /// <summary>
        /// Only this constructor sets ContinueCue and CancelCue; with the three-argument
        /// constructor they stay unset until assigned through the properties.
        /// </summary>
        public MessageBoxScreen(string message, PlayerIndex controller)
            : this(message, controller, true)
        {
            ContinueCue = "Continue";
            CancelCue = "Cancel";
        }

        /// <summary>
        /// Defaults are the two-button layout, centred text, scale 1 and the labels Ok, Cancel and
        /// Buy; transitionIn adds a dissolve screen effect.
        /// </summary>
        public MessageBoxScreen(string message, PlayerIndex controller, bool transitionIn)
        {
            MessageScale = 1.0f;
            Message = message;
            Mode = ButtonMode.TWO;
            Controller = controller;
            ButtonText = new Dictionary<ButtonMode, string>();
            Alignment = 2;
            ButtonText[ButtonMode.ONE] = "Ok";
            ButtonText[ButtonMode.TWO] = "Cancel";
            ButtonText[ButtonMode.THREE] = "Buy";
            IsPopup = true;
            if (transitionIn)
            {
                ScreenEffect.Dissolve(BlendState.NonPremultiplied, 0, 0, 0.2, Color.Black, Color.Black);
            }
        }

        public override void LoadContent()
        {
            BuildFromTemplate("GUI/MessageBox");

            WindowDef wnd = desktop.GetWindowByName("message");

            // Wrapping is measured at the template's own text scale, because MessageScale is
            // applied only two lines later.
            wnd.Text = WindowDef.WordWrapText(wnd, Message);
            wnd.Textalign = Alignment;
            wnd.Textscale *= MessageScale;

            // A null caption leaves the template's title as it is; an image caption becomes the
            // title's background asset name and clears its text.
            if (Caption != null)
            {
                if (!ImageCaption)
                {
                    desktop.GetWindowByName("Title").Text = Caption;
                    desktop.GetWindowByName("Title").Background = string.Empty;
                }
                else
                {
                    desktop.GetWindowByName("Title").Text = string.Empty;
                    desktop.GetWindowByName("Title").Background = Caption;
                }
            }

            // ONE, TWO and THREE each show exactly one layout, and NONE shows none. Visibility
            // must be set before the labels are written, because ApplyButtonText skips hidden
            // layouts.
            desktop.GetWindowByName("OneButton").Visible = Mode == ButtonMode.ONE;
            desktop.GetWindowByName("TwoButton").Visible = Mode == ButtonMode.TWO;
            desktop.GetWindowByName("ThreeButton").Visible = Mode == ButtonMode.THREE;
            ApplyButtonText(ButtonMode.ONE);
            ApplyButtonText(ButtonMode.TWO);
            ApplyButtonText(ButtonMode.THREE);
        }

        public void SetCaption(string value)
        {
            Caption = value;
            ImageCaption = false;
        }

        public void SetCaptionAsImage(string value)
        {
            Caption = value;
            ImageCaption = true;
        }

        public void ScaleMessage(float scale)
        {
            MessageScale = scale;
        }

        public void SetButtonMode(ButtonMode mode)
        {
            Mode = mode;
        }

        public void SetMessageAlign(int alignment)
        {
            Alignment = alignment;
        }

        /// <summary>
        /// Writes one button's label into every visible layout that has the matching text child.
        /// The button's integer value picks the child name, so in the TWO layout
        /// ApplyButtonText(ButtonMode.TWO) sets CancelText to Cancel. A layout without Button3Text
        /// simply skips ButtonMode.THREE.
        /// </summary>
        protected void ApplyButtonText(ButtonMode button)
        {
            WindowDef wnd;
            string[] names = { "OneButton", "TwoButton", "ThreeButton" };
            string[] textwnd = { "OkText", "CancelText", "Button3Text" };
            for (int i = 0; i < 3; i++)
            {
                wnd = desktop.GetWindowByName(names[i]);
                if (wnd == null || wnd.Visible == false)
                    continue;
                wnd = wnd.GetWindowByName(textwnd[(int)button]);
                if (wnd != null)
                    wnd.Text = ButtonText[button];
            }
        }

        /// <summary>
        /// desktop is set only once the template is built, so before LoadContent the text is just
        /// stored and LoadContent applies it later.
        /// </summary>
        public void SetButtonText(ButtonMode button, string text)
        {
            ButtonText[button] = text;
            if (desktop != null)
                ApplyButtonText(button);
        }

        /// <summary>
        /// The else-if chain handles at most one action per call, checking Ok first, then Back,
        /// then Marketplace, each gated by the current mode.
        /// </summary>
        public override void HandleInput()
        {
            // Check for accept
            if (Mode >= ButtonMode.ONE && InputManager.IsActionTriggered(Controller, InputManager.Action.Ok))
            {
                AudioManager.PlayCue(ContinueCue);
                // Exit the message box, then raise the accepted event
                ExitScreen();
                if (Accepted != null)
                    Accepted(this, EventArgs.Empty);
            }
            else if (Mode >= ButtonMode.TWO && InputManager.IsActionTriggered(Controller, InputManager.Action.Back))
            {
                AudioManager.PlayCue(CancelCue);
                // Raise Cancelled and exit the message box
                ExitScreen();
                if (Cancelled != null)
                    Cancelled(this, EventArgs.Empty);
            }
            else if (Mode >= ButtonMode.THREE && InputManager.IsActionTriggered(Controller, InputManager.Action.Marketplace))
            {
                // The third button reuses the continue cue.
                AudioManager.PlayCue(ContinueCue);
                ExitScreen();
                if (Button3Pressed != null)
                    Button3Pressed(this, EventArgs.Empty);
            }
        }
    }
}
