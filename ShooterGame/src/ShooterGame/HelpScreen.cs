/*
 * Paged help prompt: LoadContent collects windows named Page0, Page1 and so on up to Page19,
 * stopping at the first missing name, and SetCurrentPage shows just one page and writes an "<n of
 * total>" label. The previous and next actions cycle through the pages with wraparound.
 */
namespace ShooterGame
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	
	class HelpScreen : PromptScreen
	{		
		private int currentPage;
		
		private List<WindowDef> pageList = new List<WindowDef>();
		
		public HelpScreen( PlayerIndex controller ) : base("GUI/HelpScreen", controller)
		{
			currentPage = 0;

			TransitionOffTime = TimeSpan.FromSeconds( 0.5 );					
		}
		
		public override void LoadContent()
		{
			base.LoadContent();
			
			pageList.Clear();
			for( int i = 0; i < 20; i++ )
			{
				WindowDef thisPage = desktop.GetWindowByName( "Page" + i ) ;
				if( thisPage == null ){
					break;
				}
				pageList.Add( thisPage );
			}
			
			SetCurrentPage( 0 );
		}
		
		public void SetCurrentPage( int page )
		{
			// Clamps into range; with no pages this gives 0, which the check below keeps from
			// indexing the empty list. Example: page index 3 of 5 pages shows "<4 of 5>".
			currentPage = Math.Max( Math.Min( page, pageList.Count - 1), 0 );
			
			for( int i = 0; i < pageList.Count; i++ )
			{
				pageList[i].Visible = false;	
			}
			
			string number = "<" + (currentPage + 1);
			number += " of " + pageList.Count + ">";
			
			desktop.GetWindowByName( "PageNumber" ).Text = number;
			
			if( currentPage < pageList.Count ){
				pageList[currentPage].Visible = true; 
			}
		}
		
		public override void HandleInput()
		{	
			base.HandleInput();
			
			if( InputManager.IsActionTriggered( Controller, InputManager.Action.ComboBoxPrevious ) )
			{
				// Adding Count before the modulo keeps the index non-negative: from page 0 of 4
				// this gives 3, the last page.
				SetCurrentPage( (currentPage + pageList.Count - 1) % pageList.Count );
				AudioManager.PlayCue( "Sort" );
			}
			else if( InputManager.IsActionTriggered( Controller, InputManager.Action.ComboBoxNext ) )
			{
				SetCurrentPage( (currentPage + 1) % pageList.Count );
				AudioManager.PlayCue( "Sort" );
			}
		}
	}
}
