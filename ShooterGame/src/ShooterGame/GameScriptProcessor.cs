/*
 * Treats a list of script events as a stack whose last element is the active event. Update runs
 * the top event each frame: it calls Enter while the event's IsReset is false, then Think, and
 * pops or stops according to the result. The other methods push, remove, skip or clear events,
 * calling Exit on each event they remove. The list stays null until RestartSequence creates it,
 * and only Empty handles that null state.
 */
using System;
using System.Collections.Generic;

namespace ShooterGame
{
    public class GameScriptProcessor 
    {
        List<GameScript.GameScriptEvent> scriptedProcessor;

        public bool Empty()
        {
            return scriptedProcessor == null || scriptedProcessor.Count <= 0; 
        }

        public float EstimateTimeToSpawn()
        {
            float delay = 0.0f;
            int totalSpawns = 0;
            // Uses exact type checks, so subclasses of Pattern or Wait add nothing. Example: a
            // pattern with delaytime 0.5 and count 4 adds 2 seconds. If MAX_AISPAWNS were 8 and
            // the enemy's entry were 2, it would add 4 * (8 / 2) = 16 spawns, which is 8 more
            // seconds at the end.
            for (var i = scriptedProcessor.Count - 1; i >= 0; --i)
            {
                if (scriptedProcessor[i].GetType() == typeof(GameScript.Pattern))
                {
                    GameScript.Pattern pattern = scriptedProcessor[i] as GameScript.Pattern;
                    SpawnPattern.SpawnPatternEvent spawnPattern = pattern.ParseScript(pattern.Data);
                    delay += (spawnPattern.delaytime * spawnPattern.count);
                    if (GameSpawn.AllEnemyTypes.ContainsKey(spawnPattern.spawn))
                    { 
                        int spawnCount = GameSpawn.AllEnemyTypes[spawnPattern.spawn];
                        totalSpawns += (spawnPattern.count * (GameSpawn.MAX_AISPAWNS / spawnCount));
                    } 
                }
                else if (scriptedProcessor[i].GetType() == typeof(GameScript.Wait))
                {
                    GameScript.Wait delayTimer = scriptedProcessor[i] as GameScript.Wait;
                    delay += delayTimer.ComputeWaitTime();
                }
            }
            delay += totalSpawns * 0.25f * 2;
            return delay;
        }

        /// <summary>
        /// Counts only events whose runtime type equals the given type exactly; derived types are
        /// not counted.
        /// </summary>
        public int GetScriptCount(Type type)
        {
            int total = 0;
            for (var i = scriptedProcessor.Count - 1; i >= 0; --i)
            {
                if (scriptedProcessor[i].GetType() == type)
                {
                    total = total + 1;
                }
            }
            return total;
        }
        
        public void PushEvent(GameScript.GameScriptEvent ev)
        {
            // Clearing IsReset makes the next Update call Enter on this event before its first
            // Think.
            ev.IsReset = false;
            scriptedProcessor.Add(ev);
        }

        public void RemoveEventsById(int id, bool forceExit)
        {
            // remove all events specific to a unique id
            for (var i = scriptedProcessor.Count - 1; i >= 0; --i)
            {
                if (id == scriptedProcessor[i].OwnerID)
                { 
                    scriptedProcessor[i].Exit(forceExit); 
                    scriptedProcessor.RemoveAt(i); 
                }
            }
        }

        public void PopEvents(bool forceExit)
        {
            // clear all events
            while (scriptedProcessor.Count > 0)
            { 
                scriptedProcessor[scriptedProcessor.Count - 1].Exit(forceExit);
                scriptedProcessor.RemoveAt(scriptedProcessor.Count - 1); 
            }
        }

        /// <summary>
        /// A negative index counts from the top: with three events, -1 is the newest and -3 the
        /// oldest. Zero, a positive index or an index past the bottom returns typeof(Nullable) as a
        /// marker.
        /// </summary>
        public Type TopEvent(int index)
        {
            if (scriptedProcessor.Count >= Math.Abs(index) && index < 0) 
                return scriptedProcessor[scriptedProcessor.Count + index].GetType();
            return typeof(Nullable);
        }

        public void RestartSequence()
        {
            // clear all events
            scriptedProcessor = new List<GameScript.GameScriptEvent>(); 
        }

        public void SkipSequence()
        {
            if (scriptedProcessor.Count > 0)
            {
                int lastIndex = (scriptedProcessor.Count - 1);
                // Only a top event that is a Skippable is removed, and it gets Exit(true);
                // otherwise nothing changes.
                if (scriptedProcessor[lastIndex] is GameScript.Skippable)
                {
                    scriptedProcessor[lastIndex].Exit(true); 
                    scriptedProcessor.RemoveAt(lastIndex);
                }
            }
        }

        public void Update()
        {
            float timeElapsed = Globals.FrameTime;

            // run all scripted events
            while (scriptedProcessor.Count > 0)
            {
                int lastIndex = (scriptedProcessor.Count - 1);
                if (!scriptedProcessor[lastIndex].IsReset)
                { 
                    scriptedProcessor[lastIndex].Enter(); 
                }
                GameScript.GameScriptEvent.Result result = scriptedProcessor[lastIndex].Think(timeElapsed);
                // POP_CONTINUE pops the event and runs the next one in the same frame. POP_BREAK
                // pops it and stops. BREAK keeps it and stops. Any other result keeps looping on
                // the same event with the same elapsed time.
                if (result == GameScript.GameScriptEvent.Result.POP_CONTINUE || 
                    result == GameScript.GameScriptEvent.Result.POP_BREAK)
                {
                    scriptedProcessor[lastIndex].Exit(false); 
                    scriptedProcessor.RemoveAt(lastIndex);
                }
                if (result == GameScript.GameScriptEvent.Result.POP_BREAK)
                    break;
                if (result == GameScript.GameScriptEvent.Result.BREAK)   
                    break; 
            }
        } 
    }
}
