/*
 * Prompt screen built from GUI/ControllerScreen for one controller, with a half-second transition
 * off.
 */
namespace ShooterGame
{
	using System;
	using Microsoft.Xna.Framework;
	
	class ControllerScreen : PromptScreen
	{
		public ControllerScreen( PlayerIndex controller ) : base("GUI/ControllerScreen", controller)
		{
			TransitionOffTime = TimeSpan.FromSeconds( 0.5 );					
		}
	}
}
