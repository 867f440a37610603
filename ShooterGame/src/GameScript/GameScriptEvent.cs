/*
 * Defines the scripted events that GameSpawn runs in sequence. Each event is built from an XML
 * node, or from text for events created in code. Enter resets its per-run state, Think is then
 * polled with the frame time, and Think returns a Result for the caller. Container events do not
 * call each other directly: Repeat pushes its children through GameSpawn.PushEvent, RepeatLast
 * re-pushes its parent, and Pattern pushes a Wait. All difficulty scaling comes from the parsed
 * Difficulty factor multiplied by GameSpawn.CurrentWave, so the same script grows harder wave by
 * wave.
 */
using System;
using System.Collections.Generic;
using XmlLib;
using ShooterGame;
using ContentAssembly;

namespace GameScript
{
    /// <summary>
    /// Base event holding the raw Data text, owner id, difficulty factor and parent container. Its
    /// Think finishes at once with POP_CONTINUE. Subclasses rebuild per-run values in Enter because
    /// the same instance can be pushed and entered again.
    /// </summary>
    public class GameScriptEvent
    {
        public enum Result { BREAK, POP_BREAK, POP_CONTINUE };
        /// <summary>
        /// Shared sentinel used as the parent of events built in code. RepeatLast compares against
        /// this exact instance, and its 0 difficulty makes GetScaledDifficulty return 0.
        /// </summary>
        public static readonly GameScriptEvent NullEvent = new GameScriptEvent(null, string.Empty, 0.0f, -1);

        /// <summary>
        /// XML-built events get -1; code-built events take the id passed in, and Pattern hands its
        /// own OwnerID to the Wait it pushes.
        /// </summary>
        public int OwnerID { get; set; }
        public string Data { get; set; }

        public float DifficultyScale { get; set; }

        /// <summary>
        /// True from Enter until Exit; the base class sets it and nothing else here reads it.
        /// </summary>
        public bool IsReset { get; set; }
        public GameScriptEvent Parent { get; set; }

        /// <summary>
        /// Adds 4.5% of DifficultyScale per wave. At wave 10 with the default scale 1.0 it returns
        /// 0.45, and callers apply it as (1 + value). A scale of 0 or wave 0 gives 0, leaving
        /// values unscaled.
        /// </summary>
        public float GetScaledDifficulty()
        {
            float percent = (GameSpawn.CurrentWave * 0.045f);
            return DifficultyScale * percent;
        }

        public GameScriptEvent(GameScriptEvent parent, XmlNode node)
        {
            // Data starts as the whole node text; several subclasses overwrite it with the text of
            // one child node.
            Data = node.GetNodeText();
            Parent = parent;
            OwnerID = -1;

            // The Difficulty child is optional; a missing node or empty text falls back to a scale
            // of 1.0.
            XmlNode diffNode = node.GetNodeByName("Difficulty");
            string diffTxt = diffNode != null ? diffNode.GetNodeText() : string.Empty;
            DifficultyScale = (diffTxt != string.Empty) ? XmlString.StringToFloat(diffTxt) : 1.0f;
        }

        public GameScriptEvent(GameScriptEvent parent, string txt, float diff, int id)
        {
            Data = txt;
            Parent = parent;
            DifficultyScale = diff;
            OwnerID = id;
        }

        public virtual void Enter()
        {
            IsReset = true;
        }

        public virtual void Exit(bool forceExit)
        {
            IsReset = false;
        }

        public virtual void Repeat()
        { }

        public virtual Result Think(float frametime)
        {
            return Result.POP_CONTINUE;
        }
    }

    public class RepeatLast : GameScriptEvent
    {
        public RepeatLast(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
        }

        /// <summary>
        /// With a real parent this pushes that parent again. With the NullEvent sentinel it calls
        /// GameSpawn.RepeatScriptEvent(-1) instead. Either way the event removes itself with
        /// POP_BREAK.
        /// </summary>
        public override Result Think(float frametime)
        {
            if (Parent == NullEvent)
            {
                GameSpawn.RepeatScriptEvent(-1);
            }
            else
            {
                GameSpawn.PushEvent(Parent);
            }

            return Result.POP_BREAK;
        }
    }

    /// <summary>
    /// Container that replays the child events parsed from its own XML node. Data is replaced by
    /// the Count child's text and is parsed again on each Enter.
    /// </summary>
    public class Repeat : GameScriptEvent
    {
        int current;
        int count;
        List<GameScriptEvent> events { get; set; } 

        public Repeat(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
            XmlNode countNode = node.GetNodeByName("Count");
            Data = (countNode != null ? countNode.GetNodeText() : string.Empty);
            events = GameSpawnLoader.ParseTemplate(this, node);
            current = count = 0;
        }

        public override void Enter()
        {
            base.Enter();
            // count = Count × (1 + scaled difficulty), truncated. Count 4 at wave 10 with scale 1
            // gives 4 × 1.45 = 5.8, so 5 passes. A negative result makes the loop run without end.
            count = (int)(XmlString.StringToFloat(Data) * (1.0f + GetScaledDifficulty()));
            current = 0;
        }

        public override Result Think(float frametime)
        {
            if (events != null)
            {
                // Children are pushed last to first, so with a last-in-first-out push the first
                // child runs first. Repeat() is called on each child before its push, which lets a
                // Wait shorten itself on later passes.
                for (int i = events.Count - 1; i >= 0; --i)
                {
                    events[i].Repeat();
                    GameSpawn.PushEvent(events[i]);
                }
            }

            // The check comes after the push, so a count of 0 or 1 still runs the children once.
            // Earlier passes return BREAK so this event stays for another pass.
            ++current;
            if (count < 0 || current < count)
            {
                return Result.BREAK;
            }

            return Result.POP_CONTINUE;
        }
    }

    public class NextWave : GameScriptEvent
    {
        public NextWave(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
        }

        /// <summary>
        /// Ready only when fewer than 50 entities are spawned and none is a boss or a SuperBomb. At
        /// 50 or more it returns false without scanning.
        /// </summary>
        public bool IsReadyForTheNextWave()
        {
            List<Entity> entities = Program.game.SpawnedEntities;
            if (entities.Count < 50)
            {
                foreach (Entity e in entities)
                {
                    if (e.IsBoss || e is SuperBomb)
                    {
                        return false;
                    }
                }

                return true;
            }
                        
            return false;
        }

        /// <summary>
        /// Polls readiness every frame, returning BREAK. Once ready, it advances the wave and
        /// removes itself with POP_BREAK.
        /// </summary>
        public override Result Think(float frametime)
        {
            if (IsReadyForTheNextWave())
            {
                GameSpawn.NextWave();
                return Result.POP_BREAK;
            }

            return Result.BREAK;
        }
    }

    /// <summary>
    /// Countdown whose length is computed on Enter from Data. Re-entering recomputes it, including
    /// a new random pick.
    /// </summary>
    public class Wait : GameScriptEvent
    {
        float waittime;
        int repeatCount;

        public Wait(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
            Data = Data.Trim();
            waittime = 0.0f;
            // repeatCount starts at 1 and grows through Repeat(). A Wait inside a Repeat has
            // already reached 2 before its first run.
            repeatCount = 1;
        }

        public Wait(float wait, float difficulty, int id)
            : base(NullEvent, wait.ToString(), difficulty, id)
        {
            waittime = 0.0f;
            repeatCount = 1;
        }

        public override void Enter()
        {
            base.Enter();
            waittime = ComputeWaitTime();
        }

        public float ComputeWaitTime()
        {
            // Data is either a plain number of seconds or "Random start end", split on commas,
            // whitespace or '='. For example, "Random 2 4" picks uniformly from [2, 4).
            char[] sep = new char[] { ',', ' ', '\t', '\n', '\r', '=' };
            string[] args = SpawnPattern.SpawnPatternEvent.StripEmptyStrings(Data.Split(sep));

            float wait;

            if (XmlString.IStringCompare(args[0], "Random") == 0)
            {
                float start = XmlString.StringToFloat(args[1]);
                float end = XmlString.StringToFloat(args[2]);
                wait = (float)GameUtil.RANDOM.NextDouble() * (end - start) + start;
            }
            else
            {
                // This branch parses the whole Data string, not args[0].
                wait = XmlString.StringToFloat(Data);
            }

            // Example: base 6 s, repeatCount 3, scaled difficulty 0.5 gives 6 / 3 = 2, then a
            // floor at 0, then 2 / 1.5 ≈ 1.33 s. The floor keeps a reversed random range from
            // giving a negative wait.
            wait /= Math.Max(1, repeatCount);
            wait = Math.Max(wait, 0.0f);
            wait /= (1.0f + GetScaledDifficulty());

            return wait;
        }

        public override void Repeat()
        {
            ++repeatCount;
        }

        public override Result Think(float frametime)
        {            
            // Time left over past zero is not carried into the next event; the event ends in the
            // frame the countdown reaches zero or below.
            waittime -= frametime;
            if (waittime <= 0.0f)
            {
                return Result.POP_CONTINUE;
            }

            return Result.BREAK;
        }
    }

    public class PlayMovie : GameScriptEvent
    {
        MoviePlayerScreen.ZoomMode ZoomMode;
        bool ForceMemoryStream;
        string AudioTrack;

        public PlayMovie(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
            XmlNode n = node.GetNodeByName("Stream");
            Data = (n != null ? n.GetNodeText() : string.Empty);

            n = node.GetNodeByName("ZoomMode");
            string zoom = (n != null ? n.GetNodeText() : "STRETCH");
            // ZoomMode text is parsed case-insensitively. Missing or unparsable text falls back to
            // STRETCH here, and to false for ForceMemoryStream below, instead of throwing.
            try
            {
                ZoomMode = (MoviePlayerScreen.ZoomMode)Enum.Parse(typeof(MoviePlayerScreen.ZoomMode), zoom, true);
            }
            catch (Exception)
            {
                ZoomMode = MoviePlayerScreen.ZoomMode.STRETCH;
            }

            n = node.GetNodeByName("ForceMemoryStream");
            string memStream = (n != null ? n.GetNodeText() : "false");
            try
            {
                ForceMemoryStream = bool.Parse(memStream);
            }
            catch (Exception)
            {
                ForceMemoryStream = false;
            }

            n = node.GetNodeByName("AudioTrack");
            AudioTrack = (n != null ? n.GetNodeText() : string.Empty);            
        }

        /// <summary>
        /// Adds the movie screen and removes itself in the same call; the event does not wait for
        /// playback to end.
        /// </summary>
        public override Result Think(float frametime)
        {
            Microsoft.Xna.Framework.PlayerIndex index = Program.game.LocalPlayerIndex;
            MoviePlayerScreen movie = new MoviePlayerScreen(index, Data, AudioTrack, ZoomMode);
            movie.ForceMemoryStream = ForceMemoryStream;
            Program.game.ScreenManager.AddScreen(movie);
            return Result.POP_BREAK;
        }
    }

    public class LoadScreen : GameScriptEvent
    {
        string GUIFilename;

        public LoadScreen(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
            XmlNode type = node.GetNodeByName("Type");
            Data = (type != null ? type.GetNodeText() : string.Empty);
            Data = Data.Trim();

            type = node.GetNodeByName("GUI");
            GUIFilename = (type != null ? type.GetNodeText() : string.Empty);
            GUIFilename = GUIFilename.Trim();
        }

        public override Result Think(float frametime)
        {
            // Type and GUI must both be non-empty; otherwise the event only removes itself.
            if (Data != string.Empty && GUIFilename != string.Empty)
            {
                // Data names a screen class relative to Program's namespace. That class needs a
                // constructor taking the local PlayerIndex and the GUI filename, and the instance
                // is cast to GameScreen with as.
                Type t = Type.GetType(typeof(Program).Namespace + "." + Data);
                Microsoft.Xna.Framework.PlayerIndex index = Program.game.LocalPlayerIndex;
                object[] args = new object[] { index, GUIFilename };
                GameScreen screen = Activator.CreateInstance(t, args) as GameScreen;

                Program.game.ScreenManager.AddScreen(screen);
            }

            return Result.POP_BREAK;
        }
    }

    public class ScreenEffect : GameScriptEvent
    {
        string type;
        Microsoft.Xna.Framework.Graphics.BlendState blendState;
        Microsoft.Xna.Framework.Vector3 times;
        Microsoft.Xna.Framework.Color startColor;
        Microsoft.Xna.Framework.Color endColor;
        Microsoft.Xna.Framework.Graphics.Texture2D texture;

        public ScreenEffect(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
            // Only these three names are accepted. Any other BlendState text makes the dictionary
            // indexer below throw KeyNotFoundException during construction.
            Dictionary<string, Microsoft.Xna.Framework.Graphics.BlendState> blendStates = new Dictionary<string, Microsoft.Xna.Framework.Graphics.BlendState>();
            blendStates.Add("Add", Microsoft.Xna.Framework.Graphics.BlendState.Additive);
            blendStates.Add("Blend", Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied);
            blendStates.Add("Opaque", Microsoft.Xna.Framework.Graphics.BlendState.Opaque);

            // Type
            type = XMLUtil.GetNodeText(node.GetNodeByName("Type"), "Dissolve");

            // BlendState
            blendState = blendStates[XMLUtil.GetNodeText(node.GetNodeByName("BlendState"), "Blend")];

            // Times
            times = XmlString.ToVector3(XMLUtil.GetNodeText(node.GetNodeByName("Times"), "0 0 0"));

            // StartColor
            startColor = XmlString.ToColor(XMLUtil.GetNodeText(node.GetNodeByName("StartColor"), "1 1 1 1"));

            // EndColor
            endColor = XmlString.ToColor(XMLUtil.GetNodeText(node.GetNodeByName("EndColor"), "1 1 1 1"));

            // Color
            startColor = XmlString.ToColor(XMLUtil.GetNodeText(node.GetNodeByName("Color"), XmlString.ToString(startColor)));
            // A shared Color child overrides both StartColor and EndColor. When it is absent, each
            // current color round-trips through XmlString.ToString as the default, so it stays as
            // read.
            endColor = XmlString.ToColor(XMLUtil.GetNodeText(node.GetNodeByName("Color"), XmlString.ToString(endColor)));

            // Texture
            string textureStr = XMLUtil.GetNodeText(node.GetNodeByName("Texture"), string.Empty);
            // Lookup order: empty text gives White, then a procedural texture of that name, then a
            // content load.
            if (textureStr == string.Empty)
            {
                texture = ThreadSafeContentManager.White;
            }
            else if (ThreadSafeContentManager.ProceduralTextures.ContainsKey(textureStr))
            {
                texture = ThreadSafeContentManager.ProceduralTextures[textureStr] as Microsoft.Xna.Framework.Graphics.Texture2D;
            }
            else
            {
                texture = ThreadSafeContentManager.LoadContent<Microsoft.Xna.Framework.Graphics.Texture2D>(textureStr);
            }            

            // If the texture cannot be resolved, White is drawn with both colors forced to
            // Magenta.
            if (texture == null)
            {
                startColor = endColor = Microsoft.Xna.Framework.Color.Magenta;
                texture = ThreadSafeContentManager.White;
            }
        }

        public override Result Think(float frametime)
        {
            // Times X, Y and Z are passed in that order as the three timing arguments. An
            // unrecognised Type starts nothing, but the event still removes itself with POP_BREAK.
            switch (type)
            {
                case "Dissolve": ShooterGame.ScreenEffect.Dissolve(blendState, times.X, times.Y, times.Z, startColor, endColor); break;
                case "DrawEffect": ShooterGame.ScreenEffect.DrawEffect(blendState, texture, null, null, times.X, times.Y, times.Z, startColor, endColor); break;
                case "ZoomBlur":
                    {
                        Microsoft.Xna.Framework.Rectangle screenBounds = new Microsoft.Xna.Framework.Rectangle(0, 0, Globals.ScreenResolution.VirtualWidth, Globals.ScreenResolution.VirtualHeight);
                        ShooterGame.ScreenEffect.ZoomBlur(blendState, times.X, times.Y, times.Z, screenBounds, texture, startColor, endColor, 300.0f, 10);
                        break;
                    }
                default: break;
            }

            return Result.POP_BREAK;
        }
    }

    /// <summary>
    /// Runs one spawn pattern. Enter parses Data into a SpawnPatternEvent with difficulty applied.
    /// Think then steps it by frame time, running as many spawn steps as the elapsed time covers
    /// while the game accepts more spawns.
    /// </summary>
    public class Pattern : GameScriptEvent
    {
        public enum EventState { ENTER, THINK, EXIT };

        private SpawnPattern.SpawnPatternEvent spawninfo;
        float nextupdate;
        EventState eventState;

        public Pattern(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
        }

        /// <summary>
        /// Events created this way have difficulty 0, so ParseScript leaves count, delay and
        /// velocity unscaled.
        /// </summary>
        public Pattern(string data, int id)
            : base(NullEvent, data, 0.0f, id)
        {
        }

        public override void Enter()
        {
            base.Enter();

            spawninfo = ParseScript(Data);
            // A pattern with no spawn type goes straight to EXIT. Think then returns POP_CONTINUE
            // on its first call once spawns are allowed.
            eventState = spawninfo.spawn != null ? EventState.ENTER : EventState.EXIT;
            nextupdate = 0.0f;
        }

        public override Result Think(float frametime)
        {
            // While spawns are refused, the event holds and nextupdate is not decremented, so the
            // pause builds up no catch-up steps.
            if (Program.game.IsReadyForMoreSpawns(true) == false)
            {
                return Result.BREAK;
            }

            nextupdate -= frametime;

            if (eventState == EventState.ENTER)
            {
                // Begin decides whether the pattern runs at all; EXIT here ends it before any
                // step.
                eventState = spawninfo.Begin();
                if (eventState == EventState.EXIT)
                {
                    return Result.POP_CONTINUE;
                }
            }

            // Each Think step returns the delay until the next step, which is added to nextupdate.
            // With nextupdate at -0.12 and steps of 0.05, three steps run in one frame and 0.03 is
            // left.
            while (nextupdate <= 0.0f && eventState == EventState.THINK)
            {
                float wait = spawninfo.Think();
                nextupdate += wait;

                // A negative delay or reaching count ends the pattern.
                if (wait < 0.0f || spawninfo.current >= spawninfo.count)
                {
                    return Result.POP_CONTINUE;
                }

                if (Program.game.IsReadyForMoreSpawns(true) == false)
                {
                    // If the spawn limit is reached mid-pattern, a 3-second Wait with no scaling
                    // and this event's owner id is pushed. The pattern returns BREAK so it stays
                    // in place.
                    GameSpawn.PushEvent(new Wait(3.0f, 0.0f, OwnerID));
                    return Result.BREAK;
                }
            }

            // A positive nextupdate means another step is scheduled. Otherwise the state left
            // THINK during the loop and the pattern is done.
            if (nextupdate > 0.0f)
            {
                return Result.BREAK;
            }

            return Result.POP_CONTINUE;
        }

        public SpawnPattern.SpawnPatternEvent ParseScript(string script)
        {
            float scaledDifficulty = GetScaledDifficulty();

            return ParseScript(script, scaledDifficulty);
        }

        /// <summary>
        /// Example with scaled difficulty 0.45: count 10 becomes 10 + 4 = 14, capped by
        /// AllEnemyTypes if the spawn type is listed there. Delay 0.5 becomes 0.5 / 1.45 ≈ 0.34,
        /// with a 0.05 floor. Velocity 0.8 becomes 1.16, then clamped to 1.0. A delay of exactly 0
        /// stays 0.
        /// </summary>
        public static SpawnPattern.SpawnPatternEvent ParseScript(string script, float scaled_difficulty)
        {
            SpawnPattern.SpawnPatternEvent info = SpawnPattern.SpawnPatternEvent.Parse(script);
            info.count += (int)(info.count * scaled_difficulty);

            if (info.spawn != null && GameSpawn.AllEnemyTypes.ContainsKey(info.spawn))
            {
                int count = GameSpawn.AllEnemyTypes[info.spawn];
                info.count = Math.Min(info.count, count);
            }

            if (info.delaytime != 0.0f)
            {
                info.delaytime /= (1.0f + scaled_difficulty);
                info.delaytime = Math.Max(info.delaytime, 0.05f);
            }

            info.velocity += info.velocity * scaled_difficulty;
            info.velocity = Microsoft.Xna.Framework.MathHelper.Clamp(info.velocity, 0.0f, 1.0f);

            return info;
        }
    }

    public class PlaySound : GameScriptEvent
    {
        public PlaySound(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
        }

        public PlaySound(string txt, int id)
            : base(NullEvent, txt, 0.0f, id)
        {
        }

        /// <summary>
        /// Only a forced exit stops the cue by name; a normal exit leaves it playing.
        /// </summary>
        public override void Exit(bool forceExit)
        {
            base.Exit(forceExit);

            if (forceExit)
            {
                AudioManager.StopCue(Data);
            }
        }

        public override Result Think(float frametime)
        {
            AudioManager.PlayCue(Data);
            return Result.POP_CONTINUE;
        }
    }

    public class PlayMusic : GameScriptEvent
    {
        bool wasUsed;

        public PlayMusic(GameScriptEvent parent, XmlNode node)
            : base(parent, node)
        {
        }

        public override void Exit(bool forceExit)
        {
            base.Exit(forceExit);

            if (wasUsed)
            {
                if (forceExit)
                {
                    AudioManager.PopMusic();
                }
            }
        }

        /// <summary>
        /// Swaps music only when no cue is active or the active cue has another name, so repeating
        /// the event on the same track leaves playback alone. wasUsed records that this event
        /// pushed music, and only then does a forced Exit pop it.
        /// </summary>
        public override Result Think(float frametime)
        {
            Microsoft.Xna.Framework.Audio.Cue music = AudioManager.GetActiveMusicCue();
            if (music == null || music.Name != Data)
            {
                wasUsed = true;
                AudioManager.PopMusic();
                AudioManager.PushMusic(Data);
            }

            return Result.POP_CONTINUE;
        }
    }
}
