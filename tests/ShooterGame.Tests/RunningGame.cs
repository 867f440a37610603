using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace ShooterGame.Tests
{
    /// <summary>
    /// The real game, started as its Main starts it, on a thread of its own (under Xvfb in CI), and driven by key
    /// presses given to its window as a player's keyboard gives them. Saves go to a folder of the test.
    /// MonoGame runs one game a process, so every test that needs a game shares this one (GameTests).
    /// </summary>
    public sealed class RunningGame : IDisposable
    {
        public const int Escape = 27, Enter = 13, Up = 0x40000052, Down = 0x40000051, Left = 0x40000050, Right = 0x4000004F;

        private readonly Task run;

        public RunningGame()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ShooterGameTests-" + Guid.NewGuid().ToString("N")));
            var main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            run = Task.Factory.StartNew(() => main.Invoke(null, new object[] { new string[0] }), TaskCreationOptions.LongRunning);
        }

        public string SaveFolder
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "ShooterGame", FileIO.Storage.CONTAINER_NAME); }
        }

        public Retribution Game
        {
            get { return Program.game; }
        }

        public bool HasExited
        {
            get { return run.IsCompleted; }
        }

        /// <summary>
        /// Waits, up to a limit, until the condition holds on the running game.
        /// </summary>
        public void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                if (run.IsFaulted) throw new Exception("The game failed", run.Exception.InnerException.InnerException);
                try
                {
                    if (condition()) return;
                }
                catch (InvalidOperationException)
                {
                    // read while the game changed it: look again
                }
                Thread.Sleep(50);
            }
            Assert.Fail("Waited in vain for " + what);
        }

        /// <summary>
        /// Waits for a screen of that type to be there, and taking input if it takes any.
        /// </summary>
        public T WaitForScreen<T>() where T : GameScreen
        {
            T screen = null;
            WaitFor(() => (screen = Top<T>()) != null && (screen.IsActive || !screen.WantsInput), typeof(T).Name);
            return screen;
        }

        /// <summary>
        /// The topmost screen of that type that is not leaving.
        /// </summary>
        public T Top<T>() where T : GameScreen
        {
            if (Game == null || Game.ScreenManager == null) return null;
            var screens = Game.ScreenManager.GetScreens();
            for (var i = screens.Length - 1; i >= 0; i--)
                if (screens[i] is T && !screens[i].IsExiting)
                    return (T) screens[i];
            return null;
        }

        /// <summary>
        /// A key pressed and let go, each held for two of the game's frames, so that the game sees both.
        /// </summary>
        public void Press(int key)
        {
            Send(0x300, key);
            WaitFrames(2);
            Send(0x301, key);
            WaitFrames(2);
        }

        public void KeyDown(int key)
        {
            Send(0x300, key);
        }

        public void KeyUp(int key)
        {
            Send(0x301, key);
        }

        /// <summary>
        /// A key held down for that many of the game's frames.
        /// </summary>
        public void Hold(int key, int frames)
        {
            Send(0x300, key);
            WaitFrames(frames);
            Send(0x301, key);
            WaitFrames(1);
        }

        public void WaitFrames(int frames)
        {
            var start = Globals.gameTime.TotalGameTime;
            WaitFor(() => HasExited || Globals.gameTime.TotalGameTime >= start + TimeSpan.FromSeconds(frames/30.0), frames + " frames");
        }

        /// <summary>
        /// What the work finds, done on the game's thread between two frames, where the game's lists hold still.
        /// </summary>
        public T OnGameThread<T>(Func<T> work)
        {
            var result = default(T);
            var done = false;
            FileIO.Storage.Instance.QueueMainTask(() =>
            {
                result = work();
                done = true;
            });
            WaitFor(() => done, "the game's thread");
            return result;
        }

        /// <summary>
        /// A protected field of one of the game's objects (the windows of a screen, its menu entries).
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return (T) field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        public static WindowDef Window(GameScreen screen, string name)
        {
            return Field<WindowDef>(screen, "desktop").GetWindowByName(name);
        }

        public void Dispose()
        {
            if (!run.IsCompleted)
            {
                Game.Exit();
                run.Wait(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Back to the main menu: out of the session, then Escape until it is on top.
        /// </summary>
        public GameScreen ToMainMenu()
        {
            if (Game.GameState == LocalGameState.INGAME)
            {
                // Leave the session: Back on the pad, then confirm
                Microsoft.Xna.Framework.Input.VirtualGamePad.SetButton(4, true);
                WaitFrames(2);
                Microsoft.Xna.Framework.Input.VirtualGamePad.SetButton(4, false);
                WaitFrames(2);
                WaitForScreen<MessageBoxScreen>();
                Press(Enter);
                WaitFor(() => Game.GameState == LocalGameState.FRONTEND, "the end of the session");
            }
            for (var i = 0; i < 10; i++)
            {
                var screens = Game.ScreenManager.GetScreens();
                var top = screens[screens.Length - 1];
                if (top is MainMenuScreen && !top.IsExiting) return top;
                Press(Escape);
                Thread.Sleep(300);
            }
            return WaitForScreen<MainMenuScreen>();
        }

        /// <summary>
        /// Moves the highlight down a menu to the entry with that tooltip, and chooses it.
        /// </summary>
        public void Choose(GameScreen menu, string tooltip)
        {
            for (var i = 0; i < 20 && Window(menu, "ToolTip").Text != tooltip; i++)
                Press(Down);
            Assert.Equal(tooltip, Window(menu, "ToolTip").Text);
            Press(Enter);
        }

        [StructLayout(LayoutKind.Explicit, Size = 56)]
        private struct KeyboardEvent
        {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(12)] public byte State;
            [FieldOffset(20)] public int Sym;
        }

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_PushEvent(ref KeyboardEvent e);

        private static void Send(uint type, int key)
        {
            var e = new KeyboardEvent { Type = type, State = (byte) (type == 0x300 ? 1 : 0), Sym = key };
            SDL_PushEvent(ref e);
        }
    }

    /// <summary>
    /// Runs the tests of the running game in order: the start first, the exit last, the others between by name.
    /// </summary>
    public class GameTestOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            var ordered = new List<TTestCase>(testCases);
            ordered.Sort((a, b) => string.CompareOrdinal(Key(a), Key(b)));
            return ordered;
        }

        private static string Key(ITestCase testCase)
        {
            var name = testCase.TestMethod.Method.Name;
            return (name == "StartsToTheMainMenu" ? "0" : name == "LeavesByExit" ? "2" : "1") + name;
        }
    }
}
