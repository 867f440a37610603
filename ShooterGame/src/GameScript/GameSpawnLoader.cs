/*
 * Builds map script events from XML and runs three of them. GameSpawnLoader maps element names to
 * event types and, for each child element of a node, creates the matching event through its
 * (parent, node) constructor, in document order. Conditional and Skippable call ParseTemplate on
 * their own children, so scripts can nest. At run time Conditional pushes one branch onto the
 * GameSpawn event stack, Skippable plays its children one by one in a private processor, and
 * EndSession may raise the unlocked map count before ending the session.
 */
using System;
using System.Collections.Generic;
using XmlLib;
using ContentAssembly;
using ShooterGame;
using Containers;

namespace GameScript
{
	/// <summary>
	/// Tests a script variable against a number and schedules the events of its true or false
	/// child; both branch lists are parsed once, at construction.
	/// </summary>
	public class Conditional: GameScriptEvent
	{
		private List<GameScriptEvent> TrueEvents { get; set; }
		private List<GameScriptEvent> FalseEvents { get; set; }
		string[] statement;

		public Conditional(GameScriptEvent parent, XmlNode node): base(parent, node)
		{
			var testNode = node.GetNodeByName("Test");
			Data = testNode != null ? testNode.GetNodeText () : String.Empty;
			TrueEvents = GameSpawnLoader.ParseTemplate(this, node.GetNodeByName("true"));
			FalseEvents = GameSpawnLoader.ParseTemplate(this, node.GetNodeByName("false"));
			// The Test text is split on single spaces into variable name, operator and number,
			// e.g. "kills >= 10" gives {"kills", ">=", "10"}.
			statement = Data.Split(' ');
		}
		
		public override GameScriptEvent.Result Think (float frametime)
		{
			List<GameScriptEvent> targets = null;
			bool cond = false;
			// Each operator has a word and a symbol spelling. For "kills >= 10" with
			// ScriptVars["kills"] at 12, cond is true. An unknown operator pops this event without
			// scheduling either branch.
			switch (statement [1]) {
			case "EQUAL":
			case "==":
				cond = GameSpawn.ScriptVars [statement [0]] == XmlString.StringToFloat (statement [2]);
					break;
			case "NOTEQUAL":
			case "!=":
				cond = GameSpawn.ScriptVars [statement [0]] != XmlString.StringToFloat (statement [2]);
					break;
			case "LEQUAL":
			case "<=":
				cond = GameSpawn.ScriptVars [statement [0]] <= XmlString.StringToFloat (statement [2]);
				break;
			case "GEQUAL":
			case ">=":
				cond = GameSpawn.ScriptVars [statement [0]] >= XmlString.StringToFloat (statement [2]);
				break;
			case "GREATER":
			case ">":
				cond = GameSpawn.ScriptVars [statement [0]] > XmlString.StringToFloat (statement [2]);
					break;
			case "LESS":
			case "<":
				cond = GameSpawn.ScriptVars [statement [0]] < XmlString.StringToFloat (statement [2]);
				break;
			default:
					return Result.POP_CONTINUE;
			}
			if(cond) targets = TrueEvents; else targets = FalseEvents;
			// Events are pushed last to first so the first listed event ends on top of the stack
			// and runs first.
			if (targets != null) {
				//push onto event stack
				for (int i = targets.Count - 1; i >= 0; --i)
					GameSpawn.PushEvent(targets[i]);
			}
			return Result.POP_CONTINUE;
		}
	}

	/// <summary>
	/// Holds the outer script on this event until all its children have run in sequence, showing
	/// the HUD skip button meanwhile; current counts children already handed to the processor.
	/// </summary>
	public class Skippable: GameScriptEvent
	{
		private List<GameScriptEvent> events { get; set; }
		private GameScriptProcessor processor;
		int current;

		public Skippable(GameScriptEvent parent, XmlNode node): base(parent, node)
		{
			events = GameSpawnLoader.ParseTemplate(this, node);
			processor = new GameScriptProcessor();
			current = 0;
		}

		public override void Enter()
		{
			base.Enter();
			// Resetting here lets the same event run again from its first child.
			current = 0;
			processor.RestartSequence();
			Program.game.Hud.ShowSkipButton(true);
		}

		public override void Exit (bool forceExit)
		{
			base.Exit(forceExit);
			processor.PopEvents(forceExit);
			// On a forced exit, children 0 to current-1, the ones already started, also get Exit;
			// later ones are left alone.
			if (forceExit)
			{
				for (int i = 0; i < current; i++)
					events[i].Exit(forceExit);
			}
			Program.game.Hud.ShowSkipButton(false);
		}
		
		public override GameScriptEvent.Result Think (float frametime)
		{
			// A new child is handed over only after the processor has emptied, so children never
			// overlap.
			if (processor.Empty() && current < events.Count)
			{
				//add next event to processor
				processor.PushEvent(events[current]);
				++current;
			}
			processor.Update();
			// With three children, BREAK is returned until the third has been pushed and has
			// finished; then POP_BREAK.
			bool busy = !processor.Empty() || current < events.Count; 
			if (!busy)
				return Result.POP_BREAK;
			return Result.BREAK;
		}
	}

	public class EndSession: GameScriptEvent
	{
		public EndSession(GameScriptEvent parent, XmlNode node): base(parent, node)
		{
		}
		
		public override Result Think (float frametime)
		{
			Retribution game = Program.game;
			int map = game.GameSave.GameData.mapsUnlocked;
			if (game.GameMode == LocalGameMode.CONQUEST && map < 4)
			{
				// Example: mapsUnlocked 2 on map index 2 becomes 3; replaying map index 0 keeps 2,
				// since Math.Max never lowers it.
				map = Math.Max(map, game.GameMapIndex+1);
				game.GameSave.GameData.mapsUnlocked = map;
			}
			Program.game.EndSession();
			return Result.POP_BREAK;
		}
	}

	/// <summary>
	/// This class provides a means to deserialize a level template from XmlNode data.
	/// </summary>
	static class GameSpawnLoader
	{
		/// <summary>
		/// Each registered type needs a public constructor taking (GameScriptEvent, XmlNode),
		/// because ParseTemplate builds them with Activator.
		/// </summary>
		static Dictionary<string, Type> eventTypes;
		static Containers.HashSet<string> ignoreTypes; //used for events that are ignore by this loader, so we don't require a type to be in eventTypes

		static GameSpawnLoader()
		{
			eventTypes = new Dictionary<string, Type>();
			ignoreTypes = new Containers.HashSet<string>(8);

			eventTypes.Add("Pattern", typeof(Pattern));
			eventTypes.Add("PlaySound", typeof(PlaySound));
			eventTypes.Add("RepeatLast", typeof(RepeatLast));
			eventTypes.Add("Wait", typeof(Wait));
			eventTypes.Add("PlayMovie", typeof(PlayMovie));
			eventTypes.Add("LoadScreen", typeof(LoadScreen));
			eventTypes.Add("ScreenEffect", typeof(ScreenEffect));
			eventTypes.Add("NextWave", typeof(NextWave));
			eventTypes.Add("PlayMusic", typeof(PlayMusic));
			eventTypes.Add("Conditional", typeof(Conditional));
			eventTypes.Add("Repeat", typeof(Repeat));
			eventTypes.Add("Skippable", typeof(Skippable));
			eventTypes.Add("EndSession", typeof(EndSession));

			ignoreTypes.Add("Count");
		}

		/// <summary>
		/// A null node gives an empty list. Names in neither table are skipped without error, just
		/// like the ignored ones.
		/// </summary>
		internal static List<GameScriptEvent> ParseTemplate(GameScriptEvent parent, XmlNode node)
		{
			List<GameScriptEvent> templates = new List<GameScriptEvent>();
			
			if (node != null)
			{
				XmlNode event_node = node.FirstChild;
				while (event_node != null)
				{
					if (eventTypes.ContainsKey(event_node.Name))
					{
						Type t = eventTypes[event_node.Name];
						// Activator.CreateInstance picks the public constructor matching (parent,
						// event_node) and throws MissingMethodException if there is none.
						object o = Activator.CreateInstance(t, parent, event_node);
						GameScriptEvent evt = o as GameScriptEvent;
						templates.Add(evt);
					}
					else if (ignoreTypes.Contains(event_node.Name))
					{
					}

					event_node = event_node.NextSibling;
				}
			}

			return templates;
		}

		public static List<GameScriptEvent> LoadTemplate(string name)
		{
			List<GameScriptEvent> templates = null;
			XmlNode doc = ThreadSafeContentManager.LoadContent<XmlNode>(name);

			// Returns null when the asset fails to load or lacks a MapScript node, but an empty
			// list when MapScript has no recognised children; top-level events get NullEvent as
			// parent.
			if (doc != null)
			{
				doc = doc.GetNodeByName("MapScript");

				if (doc != null)
				{
					templates = ParseTemplate(GameScriptEvent.NullEvent, doc);
				}
			}
			return templates;
		}
	}
}
