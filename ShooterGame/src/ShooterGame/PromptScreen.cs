/*
 * Shows a named GUI template as a popup that closes only on Back; it skips its base's message,
 * caption and button setup and raises none of its base's events.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ShooterGame
{
    class PromptScreen : MessageBoxScreen
    {
        private string GUIName;
        public PromptScreen(string gui, PlayerIndex controller) : base("", controller)
        {
            GUIName = gui;
        }

        public override void LoadContent()
        {
            BuildFromTemplate(GUIName);
        }

        public override void HandleInput()
        {
            if (InputManager.IsActionTriggered(Controller, InputManager.Action.Back))
            {
                // Exit the prompt
                AudioManager.PlayCue("Cancel");
                ExitScreen();
            }
        }
    }
}
