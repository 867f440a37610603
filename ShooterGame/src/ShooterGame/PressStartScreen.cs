/*
 * Popup that waits for any controller to trigger the MainMenu action, records which one in
 * ControllerIndex, raises ButtonPressed, plays a cue and closes.
 */
namespace ShooterGame
{
	using System;
	using Microsoft.Xna.Framework;
	
	class PressStartScreen : GameScreen
	{
		public int ControllerIndex { get; set; }
		
        public event EventHandler<EventArgs> ButtonPressed;
    
		public PressStartScreen()
		{
			IsPopup = true;
			// -1 means no controller has pressed yet.
			ControllerIndex = -1;
		}

		public override void LoadContent()
		{
			BuildFromTemplate( "GUI/PressStart" );
		}
		
		public override void HandleInput()
		{
			int controller = InputManager.IsActionTriggered( InputManager.Action.MainMenu);
			if( controller >= 0 )
			{
				ControllerIndex = controller;
				if( ButtonPressed != null )
				{
					ButtonPressed( this, EventArgs.Empty );
				}
				AudioManager.PlayCue( "Continue" );
				ExitScreen();
			}
		}
	}
}
