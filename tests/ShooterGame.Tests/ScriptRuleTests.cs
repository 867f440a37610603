using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using GameScript;
using XmlLib;
using Xunit;

namespace ShooterGame.Tests
{
    /// <summary>
    /// The rules of the map scripts, through the game's own script events and its spawn processor.
    /// </summary>
    public partial class GameTests
    {
        private static List<GameScriptEvent> Script(string events)
        {
            var document = XmlNode.Load(new MemoryStream(Encoding.UTF8.GetBytes("<MapScript>" + events + "</MapScript>")));
            return GameSpawnLoader.ParseTemplate(GameScriptEvent.NullEvent, document.GetNodeByName("MapScript"));
        }

        private static List<GameScriptEvent> PushedEvents()
        {
            var processor = typeof(GameSpawn).GetField("scriptedProcessor", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var stack = processor.GetType().GetField("scriptedProcessor", BindingFlags.Instance | BindingFlags.NonPublic);
            // A session makes the stack; before the first there is none
            if (stack.GetValue(processor) == null)
                stack.SetValue(processor, new List<GameScriptEvent>());
            return (List<GameScriptEvent>) stack.GetValue(processor);
        }

        [Fact]
        public void ScriptRulesBranchRepeatAdvanceAndCap()
        {
            game.WaitFor(() => game.Game.GameState == LocalGameState.FRONTEND && game.Top<MainMenuScreen>() != null, "the front end");
            var pushed = PushedEvents();

            // Conditional: a branch by the test, or nothing for an operator it does not know
            var conditional = Script("<Conditional><Test>SpawnEntities GREATER 3</Test><true><Wait>1</Wait><NextWave /></true>" +
                "<false><PlaySound>Sort</PlaySound></false></Conditional>")[0];
            GameSpawn.ScriptVars["SpawnEntities"] = 5;
            pushed.Clear();
            Assert.Equal(GameScriptEvent.Result.POP_CONTINUE, conditional.Think(0f));
            Assert.Equal(new[] { typeof(NextWave), typeof(Wait) }, pushed.ConvertAll(e => e.GetType()));
            GameSpawn.ScriptVars["SpawnEntities"] = 3;
            pushed.Clear();
            conditional.Think(0f);
            Assert.Equal(new[] { typeof(PlaySound) }, pushed.ConvertAll(e => e.GetType()));
            pushed.Clear();
            Script("<Conditional><Test>SpawnEntities &lt; 4</Test><true><Wait>1</Wait></true></Conditional>")[0].Think(0f);
            Assert.Equal(new[] { typeof(Wait) }, pushed.ConvertAll(e => e.GetType()));
            pushed.Clear();
            Script("<Conditional><Test>SpawnEntities ~ 4</Test><true><Wait>1</Wait></true></Conditional>")[0].Think(0f);
            Assert.Empty(pushed);

            // Pattern: it stays while its delay runs between spawns, and goes at once when it names nothing to spawn
            var results = game.OnGameThread(() =>
            {
                var pattern = new Pattern("spawn=AIWeaver; count=2; delaytime=1", 0);
                pattern.Enter();
                var empty = new Pattern("count=2", 0);
                empty.Enter();
                var thought = new[] { pattern.Think(0f), empty.Think(0f) };
                game.Game.SpawnedEntities.Clear();
                return thought;
            });
            Assert.Equal(new[] { GameScriptEvent.Result.BREAK, GameScriptEvent.Result.POP_CONTINUE }, results);

            // Repeat: its events Count times over, or for ever when Count is negative
            var repeat = Script("<Repeat><Difficulty>0</Difficulty><Count>3</Count><Wait>1</Wait></Repeat>")[0];
            pushed.Clear();
            repeat.Enter();
            Assert.Equal(GameScriptEvent.Result.BREAK, repeat.Think(0f));
            Assert.Equal(GameScriptEvent.Result.BREAK, repeat.Think(0f));
            Assert.Equal(GameScriptEvent.Result.POP_CONTINUE, repeat.Think(0f));
            Assert.Equal(3, pushed.Count);
            var forever = Script("<Repeat><Count>-1</Count><Wait>1</Wait></Repeat>")[0];
            forever.Enter();
            for (var i = 0; i < 10; i++)
                Assert.Equal(GameScriptEvent.Result.BREAK, forever.Think(0f));
            pushed.Clear();

            // The next wave waits while 50 enemies are about
            var nextWave = (NextWave) Script("<NextWave />")[0];
            var entities = game.Game.SpawnedEntities;
            for (var i = 0; i < 50; i++)
                entities.Add(new Entity());
            Assert.False(nextWave.IsReadyForTheNextWave());
            entities.RemoveAt(0);
            Assert.True(nextWave.IsReadyForTheNextWave());
            entities.Clear();

            // Spawns stop once the enemies about weigh as much as the cap: two reactors do
            entities.Add(new AIReactor());
            Assert.True(game.Game.IsReadyForMoreSpawns(true));
            entities.Add(new AIReactor());
            Assert.False(game.Game.IsReadyForMoreSpawns(true));
            entities.Clear();
            game.Game.IsReadyForMoreSpawns(true);
        }
    }
}
