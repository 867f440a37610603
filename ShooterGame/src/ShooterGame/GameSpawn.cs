/*
 * Static hub for enemy spawning. Initialize fills the per-type spawn caps and preallocates a pool
 * of instances for each type. InitializeSequence loads a wave script for the map and mode, and
 * Update feeds the script's events one at a time into a shared GameScriptProcessor after
 * refreshing ScriptVars with entity and boss counts. Initialize must run before the type
 * dictionaries are read, and InitializeSequence before Update, because Update reads
 * scriptedEvents.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ShooterGame
{
    public static class GameSpawn
    {
        static GameScriptProcessor scriptedProcessor = new ShooterGame.GameScriptProcessor(); 
        /// <summary>
        /// Built from constants, so it is 500, the larger of the enemy and asteroid caps.
        /// </summary>
        public static readonly int MAX_AISPAWNS = Math.Max(MAX_ENEMIES, MAX_ASTEROIDS);
        public const int MAX_ENEMIES = 150;
        public const int MAX_ASTEROIDS = 500;
        public const int MAX_BOSSES = 2;
        static List<GameScript.GameScriptEvent> scriptedEvents;
        /// <summary>
        /// Index of the next script event Update will push; it already points one past the last
        /// pushed event.
        /// </summary>
        static int currentScriptedEvent;

        static int currentWave = 0;

        public static Dictionary<string, float> ScriptVars = new Dictionary<string,float>();  
         
        public static Dictionary<Type, int> CommonEnemyTypes { get; set; }
        public static Dictionary<Type, int> AllEnemyTypes { get; set; }
        public static Dictionary<Type, int> BossEnemyTypes { get; set; }
        
        public static int CurrentWave { get { return currentWave; }  }
        
        public static void PushEvent(GameScript.GameScriptEvent ev) { scriptedProcessor.PushEvent(ev); }

        public static float EstimateTimeToSpawn() { return scriptedProcessor.EstimateTimeToSpawn(); }
        
        public static Type TopEvent(int index) { return scriptedProcessor.TopEvent(index);  }

        public static void RemoveEventsById(int id) { scriptedProcessor.RemoveEventsById(id, true); }

        public static void RepeatScriptEvent(int stackIndex) 
        { 
            // Because currentScriptedEvent is one past the last pushed event, stackIndex -1
            // repeats that event and 0 pushes the upcoming one; an index outside the list throws.
            PushEvent(scriptedEvents[currentScriptedEvent + stackIndex]);
        }

        public static void Initialize()
        {   
            AllEnemyTypes = new Dictionary<Type, int>();
            AllEnemyTypes[typeof(ShooterGame.Asteroid)] = MAX_ASTEROIDS; 
            AllEnemyTypes[typeof(ShooterGame.AsteroidCluster)] = 62; 

            AllEnemyTypes[typeof(ShooterGame.AILancer)] = 15 * 5;
            AllEnemyTypes[typeof(ShooterGame.AIRepulsar)] = MAX_ENEMIES;
            // MAX_AISPAWNS / 9 is 55 snakes.
            AllEnemyTypes[typeof(ShooterGame.AISnake)] = MAX_AISPAWNS / 9; 
            AllEnemyTypes[typeof(ShooterGame.AIWeaver)] = MAX_ENEMIES; 
            AllEnemyTypes[typeof(ShooterGame.AIHive)] = 15;
            AllEnemyTypes[typeof(ShooterGame.AIDarkWeaver)] = MAX_ENEMIES;
            AllEnemyTypes[typeof(ShooterGame.AIMinion)] = MAX_ENEMIES; 

            // Taken before any boss type is added, so it holds only the common enemies above.
            CommonEnemyTypes = new Dictionary<Type, int>(AllEnemyTypes);

            AllEnemyTypes[typeof(ShooterGame.AIGateKeeper)] = MAX_BOSSES;  
            AllEnemyTypes[typeof(ShooterGame.AIShadow)] = MAX_BOSSES; 
            AllEnemyTypes[typeof(ShooterGame.AIHeavyWeapon)] = MAX_BOSSES;
            AllEnemyTypes[typeof(ShooterGame.AIOrbitalCommand)] = MAX_BOSSES;

            BossEnemyTypes = new Dictionary<Type, int>(AllEnemyTypes);  

            // Removing the common keys leaves only the four boss types.
            foreach (Type t in CommonEnemyTypes.Keys) 
                BossEnemyTypes.Remove(t);
             
            // Added after both copies, so reactors and strike missiles (MAX_AISPAWNS / 4 = 125)
            // appear only in AllEnemyTypes.
            AllEnemyTypes[typeof(ShooterGame.AIReactor)] = 2;
            
            AllEnemyTypes[typeof(ShooterGame.AIStrikeMissile)] = MAX_AISPAWNS / 4;

            // The pool also covers pickups, bombs and effect entities, which are not enemy types.
            Dictionary<Type, int> pooledTypes = new Dictionary<Type, int>(AllEnemyTypes);
            pooledTypes[typeof(ShooterGame.AIPickupPoints)] = MAX_AISPAWNS;
            pooledTypes[typeof(ShooterGame.Bomb)] = 5;
            pooledTypes[typeof(ShooterGame.SuperBomb)] = 5;
            pooledTypes[typeof(ShooterGame.EffectEntity)] = 5;
            pooledTypes[typeof(ShooterGame.DiskEffectEntity)] = 5;

            // Preallocate all pooled entity types
            foreach (Type t in pooledTypes.Keys)
            {
                // Types already in the free list are skipped, so calling Initialize again does not
                // grow the pools.
                if (!SpawnPattern.SpawnPatternEvent.freeList.ContainsKey(t))
                {
                    int count = pooledTypes[t];
                    for (int i = 0; i < count; ++i)
                    {
                        Entity newInstance = SpawnPattern.SpawnPatternEvent.AllocEntity(t, true);
                        // Each instance is allocated and freed at once so later spawns reuse it
                        // from the free list.
                        SpawnPattern.SpawnPatternEvent.FreeEntity(newInstance); 
                    }
                }
            }
        }
        
        public static void InitializeSequence(string mapName, LocalGameMode gameMode, int startWave)
        {        
            currentWave = startWave; 
            currentScriptedEvent = 0;
            
            string fileName;
            switch (gameMode)
            {
                case LocalGameMode.CHAOS:
                case LocalGameMode.BOSSRUSH:
                     // Chaos and boss rush use a shared script per mode, not a per-map one.
                     fileName = "Maps/" + gameMode.ToString();
                    break; 
                case LocalGameMode.REALISM:
                    // Realism reuses the map's arcade script.
                    fileName = "Maps/" + mapName + "/" + LocalGameMode.ARCADE.ToString();
                    break;
                default:
                    fileName = "Maps/" + mapName + "/" + gameMode.ToString();
                    break; 
            }

            // The wave counter is hidden in conquest mode.
            Program.game.Hud.ShowWindow("WaveText", gameMode != LocalGameMode.CONQUEST);
            scriptedEvents = GameScript.GameSpawnLoader.LoadTemplate(fileName); 
            // The processor is restarted after the new events are loaded, so Update starts again
            // from event 0.
            scriptedProcessor.RestartSequence();
            UpdateWaveText(); 
        }

        public static void SkipSequence()
        {
            scriptedProcessor.SkipSequence();  
        }

        public static void UpdateWaveText()
        {
            // Shows the zero-based wave plus one, so wave 0 reads "WAVE 1".
            Program.game.Hud.SetWindowText("WaveText", "WAVE\n" + (currentWave + 1).ToString());
        }

        public static void NextWave()
        {  
            currentWave++; 
            UpdateWaveText();

            AudioManager.PlayCue("NextWave");
            UpdateWaveText();
        }

        public static void Update()
        {
            float timeElapsed = ShooterGame.Globals.FrameTime;
            
            // Refreshed before the processor runs, so script conditions see this frame's entity
            // and boss counts.
            ScriptVars["SpawnEntities"] = Program.game.SpawnedEntities.Count;  
            ScriptVars["BossCount"] = 0;
            foreach (var entity in Program.game.SpawnedEntities)
            {
                if (entity.IsBoss)
                    ScriptVars["BossCount"] = ScriptVars["BossCount"] + 1;
            }

            // run all scripted events
            scriptedProcessor.Update();

            // The next event is pushed only after the processor empties, so events run one after
            // another, at most one new event per Update.
            if (scriptedProcessor.Empty() && currentScriptedEvent < scriptedEvents.Count) 
            {
                PushEvent(scriptedEvents[currentScriptedEvent]);
                ++currentScriptedEvent;
            }
        }
    }
}
