/*
 * Samples keyboard, mouse and four gamepads once per frame and answers both "held" and "newly
 * pressed" questions from those samples. Update moves each current snapshot into its previous slot
 * before reading new hardware state, so every held check reads the current snapshot and every edge
 * check compares the two. Named actions resolve through ActionMaps to alternative keyboard keys
 * and game-level pad buttons; keyboard keys are tried first, then the pad only if it is connected.
 * GetUserCommands combines those actions with raw stick values into a usercmd_t of signed bytes
 * for one player. Initialize must run before Update or any action or rumble call, because it
 * builds the action table and the per-pad rumble helpers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace ShooterGame
{
    /// <summary>
    /// class used for checking keyboard state and executing associated commands
    /// </summary>
    public static class InputManager
    {
        /// <summary>
        /// Struct for user commands, mostly used for bot and networking later
        /// </summary>
        public struct usercmd_t
        {
            /// <summary>
            /// Bit field of BUTTON_* flags OR'd together; GetUserCommands only ever sets the bomb,
            /// boost, shield and overclock bits.
            /// </summary>
            public sbyte buttons;
            /// <summary>
            /// Axis values range from -127 to 127; forward comes from the vector's Y (positive is
            /// up) and right from its X.
            /// </summary>
            public sbyte forwardmove, rightmove;
            public sbyte forwardaim, rightaim;
            /// <summary>
            /// True when any bit of the given mask is set. Example: buttons = 6 (bomb | boost)
            /// gives ActionPressed(BUTTON_BOOST) = 6 &amp; 4 = 4, so true, while
            /// ActionPressed(BUTTON_SHIELD) = 6 &amp; 8 = 0, so false.
            /// </summary>
            public bool ActionPressed(int action)
            {
                return (buttons & action) != 0;
            }
            /// <summary>
            /// ORs the bits of all five fields, so any nonzero axis counts, negative ones included.
            /// A tiny stick deflection that truncates to 0 in GetUserCommands (0.005 * 127 = 0.6
            /// becomes 0) does not count.
            /// </summary>
            public bool AnyKeyPressed()
            {
                return ((buttons | forwardaim | rightaim | forwardmove | rightmove) != 0);
            }
            /// <summary>
            /// Leaves every field zero, the same as a default-constructed command.
            /// </summary>
            public void Clear()
            {
                buttons = forwardaim = rightaim = forwardmove = rightmove = 0;
            }
        }
        /*
        ==============================================================================

                COMMANDS

        ==============================================================================
        */
        public enum Action
        {
            /// <summary>
            /// The integer value of each action indexes both actionMaps and actionNames, so the
            /// order of members matters. A new member placed before TotalActionCount needs its own
            /// map in ResetActionMaps, or its slot stays null and querying it fails.
            /// </summary>
            MainMenu,
            Ok,
            SkipCutscene,
            Augmentation,
            MainMenuCredits,
            Back,
            Marketplace,
            ExitGame,
            ComboBoxPrevious,
            ComboBoxNext,
            CursorUp,
            CursorDown,
            CursorLeft,
            CursorRight,
            MoveUp,
            MoveDown,
            MoveLeft,
            MoveRight,
            AimUp,
            AimDown,
            AimLeft,
            AimRight,
            OD_Bomb,
            OD_Boost,
            OD_Shield,
            OD_Overclock,
            /// <summary>
            /// Used only to size actionMaps. Passing it to IsActionPressed or IsActionTriggered
            /// indexes one past the end of the array.
            /// </summary>
            TotalActionCount,
        }

        /// <summary>
        /// Each flag is a distinct power of two so several can share the buttons field.
        /// </summary>
        public const int BUTTON_ATTACK = 1;
        public const int BUTTON_BOMB = 2;
        public const int BUTTON_BOOST = 4;
        public const int BUTTON_SHIELD = 8;
        public const int BUTTON_OVERCLOCK = 16;
        public const int BUTTON_5 = 32;
        public const int BUTTON_6 = 64;
        public const int BUTTON_7 = 128;

        /// <summary>
        /// Indexed by the integer value of an Action, so an entry's position decides which action
        /// it names.
        /// </summary>
        private static readonly string[] actionNames = 
        {
            "Main Menu",
            "Ok",
            "Skip Cutscene",
            "Augmentation",
            "Main Menu Credits",
            "Back",
            "Marketplace",
            "Exit Game",
            "Combo Box - Previous",
            "Combo Box - Next",
            "Move Cursor - Up",
            "Move Cursor - Down"
            };

        /// <summary>
        /// Only integer values 0 to 11 fall inside actionNames. Any action at index 12 or later, or
        /// a negative value cast to Action, throws ArgumentException.
        /// </summary>
        public static string GetActionName(Action action)
        {
            int index = (int)action;

            if (index < 0 || index >= actionNames.Length)
            {
                throw new ArgumentException("action");
            }

            return actionNames[index];
        }

        /// <summary>
        /// These are the game's own logical pad inputs, not XNA's Buttons flags. This enum hides
        /// XNA's GamePadButtons struct inside this class, which is why later code writes that
        /// struct's full namespace.
        /// </summary>
        public enum GamePadButtons
        {
            Start,
            Back,
            A,
            B,
            X,
            Y,
            Up,
            Down,
            Left,
            Right,
            LeftShoulder,
            RightShoulder,
            LeftTrigger,
            RightTrigger,
        }
        #region Fields
        // analog sticks and triggers are indented by this percentage of the their total range
        private const float analogLimit = .5f;
        /// <summary>
        /// A list of alternative bindings for one action: any single key or pad button in it
        /// satisfies the action. An action with both lists empty never reports pressed or
        /// triggered.
        /// </summary>
        public class ActionMap
        {
            public List<Keys> keyboardKeys = new List<Keys>();
            public List<GamePadButtons> gamePadButtons = new List<GamePadButtons>();

        }

        #endregion

        #region Keyboard

        /// <summary>
        /// Update copies current into previous and then reads the hardware, so the pair always
        /// holds the last two samples that edge checks compare.
        /// </summary>
        private static KeyboardState currentKeyboardState;
        private static KeyboardState previousKeyboardState;

        /// <summary>
        /// Returns the snapshot taken at the last Update, not a live hardware read.
        /// </summary>
        public static KeyboardState CurrentKeyboardState
        {
            get { return currentKeyboardState; }
        }

        // Returns true if the given key is currently down in the active keyboard state.
        public static bool IsKeyPressed(Keys key)
        {
            return currentKeyboardState.IsKeyDown(key);
        }

        // Returns true if the given key is currently newly down in the active keyboard state.
        public static bool IsKeyTriggered(Keys key)
        {
            // True only on the first Update in which the key is seen down; holding the key makes
            // this false from the next frame on.
            return (currentKeyboardState.IsKeyDown(key) &&
                    (previousKeyboardState.IsKeyUp(key)));
        }

        // Set the current key and mouse states to the previous states
        public static void ClearKeyTriggers()
        {
            // Only keyboard and mouse are reset here. Gamepad previous states are untouched, so
            // gamepad triggered checks still fire this frame while keyboard and mouse edges stay
            // false until the next Update changes state.
            previousKeyboardState = currentKeyboardState;
            previousMouseState = currentMouseState;
        }

        /// <summary>
        /// Utility function to return a converted 
        /// array of values for an enumeration. This is
        /// helpful for setting up arrays for the selection
        /// items that show available values. 
        /// </summary>
        /// <typeparam name="T">enumeration array to return</typeparam>
        /// <returns></returns>
        public static List<T> GetValues<T>()
        {
            // The public static fields of an enum type are its members, so reflection yields every
            // value, in the order reflection returns the fields. A non-enum T gives an empty list.
            // The player scans use this to walk PlayerIndex One to Four.
            Type enumType = typeof(T);
            List<T> values = new List<T>();

            if (enumType.IsEnum)
            {
                System.Reflection.FieldInfo[] fields =
                    enumType.GetFields(System.Reflection.BindingFlags.Static |
                            System.Reflection.BindingFlags.Public);

                foreach (System.Reflection.FieldInfo field in fields)
                {
                    // GetValue returns the member boxed as an object; the cast unboxes it to T.
                    values.Add((T)field.GetValue(null));
                }
            }
            return values;
        }


        #endregion

        #region Gamepad
        /// <summary>
        /// Stays null until Initialize creates one helper per pad, so RumbleController and Update
        /// both need Initialize to have run first.
        /// </summary>
        private static RumbleHelper[] rumblePads;
        /// <summary>
        /// Fixed at eight entries, as MonoGame's PlayerIndex runs to Eight, indexed by (int)PlayerIndex.
        /// Before the first Update each entry is a default state that reports disconnected with
        /// nothing pressed.
        /// </summary>
        private static GamePadState[] currentGamePadStates = new GamePadState[8];
        private static GamePadState[] previousGamePadStates = new GamePadState[8];

        /// <summary>
        /// Rumble the gamepad
        /// </summary>
        /// <param name="playerIndex">the player controller rumbling</param>
        /// <param name="leftMotor">rumble strength 0 to 1</param>
        /// <param name="rightMotor">rumble strength 0 to 1</param>
        /// <param name="milliseconds">time to rumble</param>
        public static void RumbleController(PlayerIndex playerIndex, float leftMotor, float rightMotor, int milliseconds)
        {
            // Passes the request to that pad's helper. The timed stop depends on Update advancing
            // the helper every frame.
            rumblePads[(int)playerIndex].RumbleController(playerIndex,
                 leftMotor, rightMotor, milliseconds);
        }
        // Returns true if Start on the active gamepad is currently down.
        public static bool IsGamePadStartPressed(PlayerIndex idx)
        {
            // Like the other pressed checks here, this reads the cached state from the last
            // Update, so it lags the hardware by up to a frame.
            return (currentGamePadStates[(int)idx].Buttons.Start == ButtonState.Pressed);
        }

        // Returns true if Back on the active gamepad is currently down.  
        public static bool IsGamePadBackPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Buttons.Back == ButtonState.Pressed);
        }

        // Returns true if A on the active gamepad is currently down.
        public static bool IsGamePadAPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Buttons.A == ButtonState.Pressed);
        }

        // Returns true if B on the active gamepad is currently down.
        public static bool IsGamePadBPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Buttons.B == ButtonState.Pressed);
        }

        // Returns true if X on the active gamepad is currently down.
        public static bool IsGamePadXPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Buttons.X == ButtonState.Pressed);
        }

        // Returns true if Y on the active gamepad is currently down.
        public static bool IsGamePadYPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Buttons.Y == ButtonState.Pressed);
        }

        // Returns true if LeftShoulder on the active gamepad is currently down.
        public static bool IsGamePadLeftShoulderPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Buttons.LeftShoulder == ButtonState.Pressed);
        }

        // Returns true if RightShoulder on the active gamepad is currently down.
        public static bool IsGamePadRightShoulderPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Buttons.RightShoulder == ButtonState.Pressed);
        }

        // Returns true if DPadUp on the active gamepad is currently down.
        public static bool IsGamePadDPadUpPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].DPad.Up == ButtonState.Pressed);
        }

        // Returns true if DPadDown on the active gamepad is currently down.
        public static bool IsGamePadDPadDownPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].DPad.Down == ButtonState.Pressed);
        }

        // Returns true if DPadLeft on the active gamepad is currently down.
        public static bool IsGamePadDPadLeftPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].DPad.Left == ButtonState.Pressed);
        }

        // Returns true if DPadRight on the active gamepad is currently down.
        public static bool IsGamePadDPadRightPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].DPad.Right == ButtonState.Pressed);
        }
        // Returns true if trigger on the active gamepad is currently down.
        public static bool IsGamePadLeftTriggerPressed(PlayerIndex idx)
        {
            // A trigger counts as pressed only strictly above analogLimit (0.5): a reading of 0.5
            // is not pressed and 0.51 is.
            return (currentGamePadStates[(int)idx].Triggers.Left > analogLimit);
        }

        // Returns true if trigger on the active gamepad is currently down.
        public static bool IsGamePadRightTriggerPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].Triggers.Right > analogLimit);
        }

        // Returns true if D8 on primary gamepad is currently down.
        public static bool IsGamePadLeftStickUpPressed(PlayerIndex idx)
        {
            // Stick Y is positive when pushed up. Update reads sticks with a circular dead zone
            // applied, and the half-range analogLimit comes on top of that.
            return (currentGamePadStates[(int)idx].ThumbSticks.Left.Y > analogLimit);
        }

        // Returns true if D2 on primary gamepad is currently down
        public static bool IsGamePadLeftStickDownPressed(PlayerIndex idx)
        {
            // Negating turns "below -0.5" into the same greater-than test: Y = -0.7 gives 0.7 >
            // 0.5, which is true.
            return ((-1f * currentGamePadStates[(int)idx].ThumbSticks.Left.Y) > analogLimit);
        }

        // Returns true if D4 on primary gamepad is currently down
        public static bool IsGamePadLeftStickLeftPressed(PlayerIndex idx)
        {
            return ((-1f * currentGamePadStates[(int)idx].ThumbSticks.Left.X) > analogLimit);
        }

        // Returns true if D6 on primary gamepad is currently down.
        public static bool IsGamePadLeftStickRightPressed(PlayerIndex idx)
        {
            return (currentGamePadStates[(int)idx].ThumbSticks.Left.X > analogLimit);
        }
        // Returns true if the given gamepad trigger
        // equivalent is currently in the down state.
        private static bool IsGamePadButtonPressed(PlayerIndex idx, GamePadButtons gamePadKey)
        {

            // Turns a logical button into concrete checks on the cached state. A value not listed
            // in the switch returns false rather than throwing.
            switch (gamePadKey)
            {
                case GamePadButtons.Start:
                    return IsGamePadStartPressed(idx);
                case GamePadButtons.Back:
                    return IsGamePadBackPressed(idx);
                case GamePadButtons.A:
                    return IsGamePadAPressed(idx);
                case GamePadButtons.B:
                    return IsGamePadBPressed(idx);
                case GamePadButtons.X:
                    return IsGamePadXPressed(idx);
                case GamePadButtons.Y:
                    return IsGamePadYPressed(idx);
                case GamePadButtons.LeftShoulder:
                    return IsGamePadLeftShoulderPressed(idx);
                case GamePadButtons.RightShoulder:
                    return IsGamePadRightShoulderPressed(idx);
                case GamePadButtons.LeftTrigger:
                    return IsGamePadLeftTriggerPressed(idx);
                case GamePadButtons.RightTrigger:
                    return IsGamePadRightTriggerPressed(idx);
                case GamePadButtons.Up:
                    // Directions accept either source, so a left stick held at Y = 0.8 counts as
                    // Up with the DPad untouched.
                    return IsGamePadDPadUpPressed(idx) ||
                        IsGamePadLeftStickUpPressed(idx);
                case GamePadButtons.Down:
                    return IsGamePadDPadDownPressed(idx) ||
                        IsGamePadLeftStickDownPressed(idx);
                case GamePadButtons.Left:
                    return IsGamePadDPadLeftPressed(idx) ||
                        IsGamePadLeftStickLeftPressed(idx);
                case GamePadButtons.Right:
                    return IsGamePadDPadRightPressed(idx) ||
                        IsGamePadLeftStickRightPressed(idx);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Reads the profile signed in at that player slot. When no gamer is signed in there the
        /// result is false, so the default left-stick movement is kept.
        /// </summary>
        public static bool PrefersMovingWithRightThumbstick(PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];

            return (gamer != null) && gamer.GameDefaults.MoveWithRightThumbStick;
        }


        /// <summary>
        /// Helper for reducing a value within a deadzone area.
        /// This takes a single movement axis from -1 to 1, and returns
        /// the same range, but with a percentage of the deadzone removed.
        /// </summary>
        /// <param name="value">
        /// the value to remove deadzone. Values will be positive or negative
        /// depending on what axis we are calculating for.
        /// </param>
        /// <param name="threshold">
        /// The deadzone threshold.
        /// In this instance we shouldn't trim any value less than our threshold
        /// </param>
        /// <returns></returns>
        private static float PruneDeadZone(float value, float threshold)
        {
            // Subtract the deadzone from the position and lengthen the new samples
            // to remove the step that we now have here
            if (value >= 0f)
            {
                // Shifts the value toward zero by the threshold and then stretches the rest back
                // to full range. With threshold 0.2: 0.6 gives 0.4 / 0.8 = 0.5, 0.1 gives 0, and
                // -0.6 gives -0.4 / 0.8 = -0.5. The threshold must stay below 1, since 1 makes the
                // divisor zero.
                value = Math.Max(value - threshold, 0f) / (1f - threshold);

            }
            else
            {
                // Subtract the deadzone from the position and lengthen the new samples
                // to remove the step that we now have here
                value = Math.Min(value + threshold, 0f) / (1f - threshold);
            }

            return value;
        }

        /// <summary>
        /// Helper for scaling a digital movement vector to give it the same
        /// range of values an analog Xbox controller stick would read.
        /// </summary>
        /// <param name="movement">
        /// the digital movement vector to calculate an analog scalar for. It
        /// could be a digital button, but is not.
        /// </param>
        private static void ScaleDigitalToAnalog(ref Vector2 movement)
        {
            // Runs only when some axis sits at exactly full deflection, which happens after a
            // digital override. Vectors with both parts inside the range are left as they are.
            if ((Math.Abs(movement.X) == 1f) ||
                (Math.Abs(movement.Y) == 1f))
            {
                // Normalize the movement and translate a theoretical max
                // to an Xbox controller analog stick's "max" value. This allows
                // us to scale the digital value by the maximum analog value.
                float scale = Math.Max(Math.Abs(movement.X), Math.Abs(movement.Y));

                // Length is at least 1 here, so normalizing never meets a zero vector. Because
                // every component lies within -1 to 1, scale is 1, and (1, 1) becomes about
                // (0.707, 0.707), so diagonals are no faster than straight moves.
                movement.Normalize();

                // here we move the movement scale up to the point where
                // the control would be maxed out.
                movement = movement * scale;

                // (to be clear: movement.Normalize(); movement = movement * scale;
                // equals movement = Vector2.Normalize(movement) * scale;)
            }
        }

        /// <summary>
        /// Checks for a "movement" event from the player through the gamepad or keyboard
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public static usercmd_t GetUserCommands(PlayerIndex idx)
        {
            // Movement and aim are built in layers, and each layer overwrites an axis only when
            // its input is active: raw sticks first, then the DPad, then the mapped move and aim
            // actions. After that the vectors are rescaled, swapped if the player prefers it, and
            // packed into bytes.
            usercmd_t cmd;
            // The remaining fields are all assigned before the return, which satisfies the
            // compiler's definite-assignment rule for the local struct.
            cmd.buttons = 0;

            // button hasn't been released since last being pressed
            if (IsActionPressed(idx, Action.OD_Bomb))
                cmd.buttons |= BUTTON_BOMB;
            if (IsActionPressed(idx, Action.OD_Boost))
                cmd.buttons |= BUTTON_BOOST;
            if (IsActionPressed(idx, Action.OD_Shield))
                cmd.buttons |= BUTTON_SHIELD;
            if (IsActionPressed(idx, Action.OD_Overclock))
                cmd.buttons |= BUTTON_OVERCLOCK;

            Vector2 movement = Vector2.Zero;
            Vector2 aim = Vector2.Zero;

            // init to vec2zero and check each button
            if (currentGamePadStates[(int)idx].IsConnected)
            {
                // These stick values already have the circular dead zone applied by Update.
                GamePadThumbSticks sticks = currentGamePadStates[(int)idx].ThumbSticks;
                movement = sticks.Left;
                aim = currentGamePadStates[(int)idx].ThumbSticks.Right;

                // Up is tested before Down, so holding both DPad directions gives +1 on that axis;
                // Left wins over Right in the same way.
                if (IsGamePadDPadUpPressed(idx))
                    movement.Y = 1;
                else if (IsGamePadDPadDownPressed(idx))
                    movement.Y = -1;
                if (IsGamePadDPadLeftPressed(idx))
                    movement.X = -1;
                else if (IsGamePadDPadRightPressed(idx))
                    movement.X = 1;
            }
            // MoveUp includes the keyboard key and the pad's Up, which also counts the left stick
            // beyond analogLimit. A stick at Y = 0.6 therefore snaps to 1 here, so analog movement
            // is graded only below half deflection.
            if (IsActionPressed(idx, Action.MoveUp))
            {
                movement.Y = 1;
            }
            else if (IsActionPressed(idx, Action.MoveDown))
            {
                movement.Y = -1;
            }
            if (IsActionPressed(idx, Action.MoveLeft))
            {
                movement.X = -1;
            }
            else if (IsActionPressed(idx, Action.MoveRight))
            {
                movement.X = 1;
            }

            // The aim actions have only keyboard bindings, so a held aim key replaces that axis of
            // the right-stick reading.
            if (IsActionPressed(idx, Action.AimUp))
            {
                aim.Y = 1;
            }
            else if (IsActionPressed(idx, Action.AimDown))
            {
                aim.Y = -1;
            }
            if (IsActionPressed(idx, Action.AimLeft))
            {
                aim.X = -1;
            }
            else if (IsActionPressed(idx, Action.AimRight))
            {
                aim.X = 1;
            }
            // Scaling happens after every override and before the swap, so both vectors are
            // limited to unit length whichever role they end up in.
            ScaleDigitalToAnalog(ref movement);
            ScaleDigitalToAnalog(ref aim);

            // are we setup to move with the right and aim with the left instead?
            if (PrefersMovingWithRightThumbstick(idx))
            {
                Vector2 temp = movement;
                movement = aim;
                aim = temp;
            }
            // Clamping keeps the product within sbyte range, and the cast truncates toward zero:
            // 0.707 * 127 = 89.8 becomes 89, and -1 becomes -127, so -128 is never produced.
            cmd.forwardmove = (sbyte)(MathHelper.Clamp(movement.Y, -1f, 1f) * 127);
            cmd.rightmove = (sbyte)(MathHelper.Clamp(movement.X, -1f, 1f) * 127);
            cmd.forwardaim = (sbyte)(MathHelper.Clamp(aim.Y, -1f, 1f) * 127);
            cmd.rightaim = (sbyte)(MathHelper.Clamp(aim.X, -1f, 1f) * 127);

            return cmd;
        }

        /// <summary>
        /// Helper for checking when a button is pressed but not held.
        /// </summary>
        /// <param name="button">
        /// The button to check.
        /// </param>
        /// <returns>
        /// True if the user pressed the indicated button this frame, false otherwise.
        /// </returns>
        public static bool IsGamePadButtonTriggered(PlayerIndex idx, Buttons button)
        {
            // This public overload takes XNA's Buttons; a private overload of the same name takes
            // the game's GamePadButtons enum and adds stick directions.
            GamePadState currentState = currentGamePadStates[(int)idx];
            GamePadState previousState = previousGamePadStates[(int)idx];

            return (currentState.IsButtonDown(button) &&
                    previousState.IsButtonUp(button));
        }

        // Returns true if Start on the active gamepad is currently triggered.
        public static int IsGamePadStartTriggered()
        {
            // Scans players from One to Four and returns the first one with a fresh Start press as
            // an int, or -1 when none has one.
            List<PlayerIndex> players = GetValues<PlayerIndex>();
            foreach (var player in players)
            {
                if (IsGamePadStartTriggered(player))
                {
                    return (int)player;
                }
            }

            return -1;
        }
        /// <summary>
        /// Helper for checking if the "start" key has been pressed. You may check
        /// for this button for unpausing or cancelling.
        /// </summary>
        /// <returns>
        /// True if the user pressed the "start" key this frame, false otherwise.        
        /// </returns>
        public static bool IsGamePadStartTriggered(PlayerIndex idx)
        {
            // Full namespace needed because the nested GamePadButtons enum hides XNA's struct of
            // the same name.
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            // Fires only when Start is down now and was released in the previous sample; the same
            // pattern repeats for each button below.
            if (currentButtons.Start == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.Start == ButtonState.Released;

            return false;
        }


        // Returns true if Back on the active gamepad is currently triggered.
        public static bool IsGamePadBackTriggered(PlayerIndex idx)
        {
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            if (currentButtons.Back == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.Back == ButtonState.Released;

            return false;
        }

        // Returns true if A on the active gamepad is currently triggered.
        public static bool IsGamePadATriggered(PlayerIndex idx)
        {
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            if (currentButtons.A == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.A == ButtonState.Released;

            return false;
        }

        // Returns true if B on the active gamepad is currently triggered.
        public static bool IsGamePadBTriggered(PlayerIndex idx)
        {
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            if (currentButtons.B == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.B == ButtonState.Released;

            return false;
        }

        // Returns true if X on the active gamepad is currently triggered.
        public static bool IsGamePadXTriggered(PlayerIndex idx)
        {
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            if (currentButtons.X == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.X == ButtonState.Released;

            return false;
        }

        // Returns true if Y on the active gamepad is currently triggered.
        public static bool IsGamePadYTriggered(PlayerIndex idx)
        {
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            if (currentButtons.Y == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.Y == ButtonState.Released;

            return false;
        }

        // Returns true if LeftShoulder on the active gamepad is currently triggered.
        public static bool IsGamePadLeftShoulderTriggered(PlayerIndex idx)
        {
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            if (currentButtons.LeftShoulder == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.LeftShoulder == ButtonState.Released;

            return false;
        }

        /// Returns true if RightShoulder on the active gamepad is currently triggered.
        public static bool IsGamePadRightShoulderTriggered(PlayerIndex idx)
        {
            Microsoft.Xna.Framework.Input.GamePadButtons currentButtons = currentGamePadStates[(int)idx].Buttons;

            if (currentButtons.RightShoulder == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].Buttons.RightShoulder == ButtonState.Released;

            return false;
        }


        // Returns true if DPadUp on the active gamepad is currently triggered.
        public static bool IsGamePadDPadUpTriggered(PlayerIndex idx)
        {
            GamePadDPad currentButtons = currentGamePadStates[(int)idx].DPad;

            if (currentButtons.Up == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].DPad.Up == ButtonState.Released;

            return false;
        }

        // Returns true if DPadDown on the active gamepad is currently triggered.
        public static bool IsGamePadDPadDownTriggered(PlayerIndex idx)
        {
            GamePadDPad currentButtons = currentGamePadStates[(int)idx].DPad;

            if (currentButtons.Down == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].DPad.Down == ButtonState.Released;

            return false;
        }

        // Returns true if DPadLeft on the active gamepad is currently triggered.
        public static bool IsGamePadDPadLeftTriggered(PlayerIndex idx)
        {
            GamePadDPad currentButtons = currentGamePadStates[(int)idx].DPad;

            if (currentButtons.Left == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].DPad.Left == ButtonState.Released;

            return false;
        }

        // Returns true if DPadRight on the active gamepad is currently triggered.
        public static bool IsGamePadDPadRightTriggered(PlayerIndex idx)
        {
            GamePadDPad currentButtons = currentGamePadStates[(int)idx].DPad;

            if (currentButtons.Right == ButtonState.Pressed)
                return previousGamePadStates[(int)idx].DPad.Right == ButtonState.Released;

            return false;
        }

        // Returns true if trigger on the active gamepad is currently triggered.
        public static bool IsGamePadLeftTriggerTriggered(PlayerIndex idx)
        {
            // Counts as triggered only when the trigger is above the limit now and was below it in
            // the previous sample.
            GamePadTriggers currentTriggers = currentGamePadStates[(int)idx].Triggers;

            if (currentTriggers.Left > analogLimit)
                return previousGamePadStates[(int)idx].Triggers.Left < analogLimit;

            return false;
        }

        // Returns true if trigger on the active gamepad is currently triggered.
        public static bool IsGamePadRightTriggerTriggered(PlayerIndex idx)
        {
            GamePadTriggers currentTriggers = currentGamePadStates[(int)idx].Triggers;

            if (currentTriggers.Right > analogLimit)
                return previousGamePadStates[(int)idx].Triggers.Right < analogLimit;

            return false;
        }

        // Returns true if D8 on primary gamepad is currently triggered.
        public static bool IsGamePadLeftStickUpTriggered(PlayerIndex idx)
        {
            GamePadThumbSticks currentSticks = currentGamePadStates[(int)idx].ThumbSticks;

            if (currentSticks.Left.Y > analogLimit)
                return previousGamePadStates[(int)idx].ThumbSticks.Left.Y < analogLimit;

            return false;
        }

        // Returns true if D2 on primary gamepad is currently triggered.
        public static bool IsGamePadLeftStickDownTriggered(PlayerIndex idx)
        {
            // Both samples are negated, so this fires on the frame the stick first goes below
            // -0.5.
            if ((-1f * currentGamePadStates[(int)idx].ThumbSticks.Left.Y) > analogLimit)
                return (-1f * previousGamePadStates[(int)idx].ThumbSticks.Left.Y) < analogLimit;

            return false;
        }

        // Returns true if D4 on primary gamepad is currently triggered.
        public static bool IsGamePadLeftStickLeftTriggered(PlayerIndex idx)
        {
            if ((-1f * currentGamePadStates[(int)idx].ThumbSticks.Left.X) > analogLimit)
                return (-1f * previousGamePadStates[(int)idx].ThumbSticks.Left.X) < analogLimit;

            return false;
        }

        // Returns true if D6 on primary gamepad is currently triggered.
        public static bool IsGamePadLeftStickRightTriggered(PlayerIndex idx)
        {
            GamePadThumbSticks currentSticks = currentGamePadStates[(int)idx].ThumbSticks;

            if (currentSticks.Left.X > analogLimit)
                return previousGamePadStates[(int)idx].ThumbSticks.Left.X < analogLimit;

            return false;
        }

        // Returns true if the given gamepad trigger
        // equivalent is currently in the triggered state.
        private static bool IsGamePadButtonTriggered(PlayerIndex idx, GamePadButtons gamePadKey)
        {

            // Each direction fires if either the DPad or the stick produces a fresh edge, so
            // holding the DPad while the stick crosses the limit still fires.
            switch (gamePadKey)
            {
                case GamePadButtons.Start:
                    return IsGamePadStartTriggered(idx);
                case GamePadButtons.Back:
                    return IsGamePadBackTriggered(idx);
                case GamePadButtons.A:
                    return IsGamePadATriggered(idx);
                case GamePadButtons.B:
                    return IsGamePadBTriggered(idx);
                case GamePadButtons.X:
                    return IsGamePadXTriggered(idx);
                case GamePadButtons.Y:
                    return IsGamePadYTriggered(idx);
                case GamePadButtons.LeftShoulder:
                    return IsGamePadLeftShoulderTriggered(idx);
                case GamePadButtons.RightShoulder:
                    return IsGamePadRightShoulderTriggered(idx);
                case GamePadButtons.LeftTrigger:
                    return IsGamePadLeftTriggerTriggered(idx);
                case GamePadButtons.RightTrigger:
                    return IsGamePadRightTriggerTriggered(idx);
                case GamePadButtons.Up:
                    return IsGamePadDPadUpTriggered(idx) || IsGamePadLeftStickUpTriggered(idx);
                case GamePadButtons.Down:
                    return IsGamePadDPadDownTriggered(idx) || IsGamePadLeftStickDownTriggered(idx);
                case GamePadButtons.Left:
                    return IsGamePadDPadLeftTriggered(idx) || IsGamePadLeftStickLeftTriggered(idx);
                case GamePadButtons.Right:
                    return IsGamePadDPadRightTriggered(idx) || IsGamePadLeftStickRightTriggered(idx);
                default:
                    return false;
            }
        }


        #endregion

        #region Mouse

        /// <summary>
        /// Paired the same way as the keyboard states; ClearKeyTriggers also sets previous to
        /// current.
        /// </summary>
        private static MouseState currentMouseState;
        private static MouseState previousMouseState;

        // Returns the current mouse state.
        public static MouseState CurrentMouseState
        {
            get { return currentMouseState; }
        }

        // Returns true if the given mouse button is currently down.
        public static bool IsMouseButtonPressed(int button)
        {
            // Buttons are numbered 0 left, 1 right, 2 middle, 3 XButton1 and 4 XButton2; any other
            // number returns false.
            switch (button)
            {
                case 0:
                    return currentMouseState.LeftButton == ButtonState.Pressed;
                case 1:
                    return currentMouseState.RightButton == ButtonState.Pressed;
                case 2:
                    return currentMouseState.MiddleButton == ButtonState.Pressed;
                case 3:
                    return currentMouseState.XButton1 == ButtonState.Pressed;
                case 4:
                    return currentMouseState.XButton2 == ButtonState.Pressed;
                default:
                    return false;
            }
        }

        // Returns true if the given mouse button was down last frame
        public static bool WasMouseButtonPressed(int button)
        {
            switch (button)
            {
                case 0:
                    return previousMouseState.LeftButton == ButtonState.Pressed;
                case 1:
                    return previousMouseState.RightButton == ButtonState.Pressed;
                case 2:
                    return previousMouseState.MiddleButton == ButtonState.Pressed;
                case 3:
                    return previousMouseState.XButton1 == ButtonState.Pressed;
                case 4:
                    return previousMouseState.XButton2 == ButtonState.Pressed;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Helper for checking if a mouse button has been pressed during the
        /// current frame. This button was not pressed last frame, but is pressed
        /// now.
        /// </summary>
        /// <param name="button">
        /// The button to check.
        /// </param>
        /// <returns>
        /// True if the user pressed the button this frame, false otherwise.
        /// </returns>
        public static bool IsMouseButtonTriggered(int button)
        {
            // True only on the first sample in which the button is down, using the same two
            // snapshots as IsMouseButtonPressed and WasMouseButtonPressed.
            return IsMouseButtonPressed(button) && !WasMouseButtonPressed(button);
        }
        #endregion

        #region Initialize



        /// <summary>
        /// One map per Action, indexed by its integer value. ResetActionMaps fills it during
        /// Initialize, and it is null before that.
        /// </summary>
        private static ActionMap[] actionMaps;

        /// <summary>
        /// Hands out the array itself, so editing a map's lists changes the bindings that every
        /// later query sees.
        /// </summary>
        public static ActionMap[] ActionMaps
        {
            get { return InputManager.actionMaps; }
        }

        private static void ResetActionMaps()
        {
            // Replaces the whole table, and every action up to TotalActionCount gets a map, so no
            // slot is left null.
            actionMaps = new ActionMap[(int)Action.TotalActionCount];

            // Gamepad - Start Keyboard - Esc
            actionMaps[(int)Action.MainMenu] = new ActionMap();
            actionMaps[(int)Action.MainMenu].keyboardKeys.Add(Keys.Escape);
            actionMaps[(int)Action.MainMenu].gamePadButtons.Add(
                GamePadButtons.Start);

            // Gamepad - A Keyboard - Enter
            actionMaps[(int)Action.Ok] = new ActionMap();
            actionMaps[(int)Action.Ok].keyboardKeys.Add(Keys.Enter);
            actionMaps[(int)Action.Ok].gamePadButtons.Add(GamePadButtons.A);

            // Gamepad - Y Keyboard - Y
            actionMaps[(int)Action.SkipCutscene] = new ActionMap();
            actionMaps[(int)Action.SkipCutscene].keyboardKeys.Add(Keys.Y);
            actionMaps[(int)Action.SkipCutscene].gamePadButtons.Add(GamePadButtons.Y);


            // Gampad - X Keyboard - X
            actionMaps[(int)Action.MainMenuCredits] = new ActionMap();
            // X is bound to MainMenuCredits, Augmentation and Marketplace, so one press satisfies
            // all three and the calling screen decides which one applies.
            actionMaps[(int)Action.MainMenuCredits].keyboardKeys.Add(Keys.X);
            actionMaps[(int)Action.MainMenuCredits].gamePadButtons.Add(GamePadButtons.X);

            // Gampad - X Keyboard - X
            actionMaps[(int)Action.Augmentation] = new ActionMap();
            actionMaps[(int)Action.Augmentation].keyboardKeys.Add(Keys.X);
            actionMaps[(int)Action.Augmentation].gamePadButtons.Add(GamePadButtons.X);

            // Gamepad - B Keyboard - esc
            actionMaps[(int)Action.Back] = new ActionMap();
            // Escape is shared by MainMenu, Back and ExitGame.
            actionMaps[(int)Action.Back].keyboardKeys.Add(Keys.Escape);
            actionMaps[(int)Action.Back].gamePadButtons.Add(GamePadButtons.B);

            // Gamepad - X Keyboard - Right shift
            actionMaps[(int)Action.Marketplace] = new ActionMap();
            actionMaps[(int)Action.Marketplace].keyboardKeys.Add(Keys.RightShift);
            actionMaps[(int)Action.Marketplace].gamePadButtons.Add(GamePadButtons.X);

            // Gamepad - Back Keyboard - esc
            actionMaps[(int)Action.ExitGame] = new ActionMap();
            actionMaps[(int)Action.ExitGame].keyboardKeys.Add(Keys.Escape);
            actionMaps[(int)Action.ExitGame].gamePadButtons.Add(GamePadButtons.Back);

            // Gamepad - LB Keyboard - none
            actionMaps[(int)Action.ComboBoxPrevious] = new ActionMap();
            // LeftShoulder is also OD_Boost and RightShoulder is also OD_Bomb, so those pad
            // buttons do double duty between menu and gameplay.
            actionMaps[(int)Action.ComboBoxPrevious].gamePadButtons.Add(GamePadButtons.LeftShoulder);

            // Gamepad - RB Keyboard - none
            actionMaps[(int)Action.ComboBoxNext] = new ActionMap();
            actionMaps[(int)Action.ComboBoxNext].gamePadButtons.Add(GamePadButtons.RightShoulder);

            // Gamepad - DPadUp Keyboard - Up
            actionMaps[(int)Action.CursorUp] = new ActionMap();
            // The arrow keys drive both the cursor actions and the keyboard aim actions.
            actionMaps[(int)Action.CursorUp].keyboardKeys.Add(Keys.Up);
            actionMaps[(int)Action.CursorUp].gamePadButtons.Add(GamePadButtons.Up);

            // Gamepad - DPadDown Keyboard - Down
            actionMaps[(int)Action.CursorDown] = new ActionMap();
            actionMaps[(int)Action.CursorDown].keyboardKeys.Add(Keys.Down);
            actionMaps[(int)Action.CursorDown].gamePadButtons.Add(GamePadButtons.Down);

            // Gamepad - DPadLeft Keyboard - Left
            actionMaps[(int)Action.CursorLeft] = new ActionMap();
            actionMaps[(int)Action.CursorLeft].keyboardKeys.Add(Keys.Left);
            actionMaps[(int)Action.CursorLeft].gamePadButtons.Add(GamePadButtons.Left);

            // Gamepad - DPadRight Keyboard - Right
            actionMaps[(int)Action.CursorRight] = new ActionMap();
            actionMaps[(int)Action.CursorRight].keyboardKeys.Add(Keys.Right);
            actionMaps[(int)Action.CursorRight].gamePadButtons.Add(GamePadButtons.Right);

            // Gamepad - LJoystick Y Keyboard - W
            actionMaps[(int)Action.MoveUp] = new ActionMap();
            actionMaps[(int)Action.MoveUp].keyboardKeys.Add(Keys.W);
            // The pad's Up counts both the DPad and the left stick, which is why a half-deflected
            // stick snaps to full movement in GetUserCommands.
            actionMaps[(int)Action.MoveUp].gamePadButtons.Add(GamePadButtons.Up);


            // Gamepad - LJoystick Y Keyboard - S
            actionMaps[(int)Action.MoveDown] = new ActionMap();
            actionMaps[(int)Action.MoveDown].keyboardKeys.Add(Keys.S);
            actionMaps[(int)Action.MoveDown].gamePadButtons.Add(GamePadButtons.Down);


            // Gamepad - LJoystick X Keyboard - A
            actionMaps[(int)Action.MoveLeft] = new ActionMap();
            actionMaps[(int)Action.MoveLeft].keyboardKeys.Add(Keys.A);
            actionMaps[(int)Action.MoveLeft].gamePadButtons.Add(GamePadButtons.Left);

            // Gamepad - LJoystick X Keyboard - D
            actionMaps[(int)Action.MoveRight] = new ActionMap();
            actionMaps[(int)Action.MoveRight].keyboardKeys.Add(Keys.D);
            actionMaps[(int)Action.MoveRight].gamePadButtons.Add(GamePadButtons.Right);

            // Gamepad - RJoystick Y Keyboard - Up
            actionMaps[(int)Action.AimUp] = new ActionMap();
            // Aim actions get no pad buttons because GetUserCommands reads the right stick
            // directly.
            actionMaps[(int)Action.AimUp].keyboardKeys.Add(Keys.Up);
            // Gamepad - RJoystick Y Keyboard - Down
            actionMaps[(int)Action.AimDown] = new ActionMap();
            actionMaps[(int)Action.AimDown].keyboardKeys.Add(Keys.Down);

            // Gamepad - RJoystick X Keyboard - Left
            actionMaps[(int)Action.AimLeft] = new ActionMap();
            actionMaps[(int)Action.AimLeft].keyboardKeys.Add(Keys.Left);
            // Gamepad - RJoystick X Keyboard - Right
            actionMaps[(int)Action.AimRight] = new ActionMap();
            actionMaps[(int)Action.AimRight].keyboardKeys.Add(Keys.Right);

            // Gamepad - Right Shoulder Keyboard - Right Ctrl
            actionMaps[(int)Action.OD_Bomb] = new ActionMap();
            actionMaps[(int)Action.OD_Bomb].keyboardKeys.Add(Keys.RightControl);
            actionMaps[(int)Action.OD_Bomb].gamePadButtons.Add(GamePadButtons.RightShoulder);

            // Gamepad - Left Shoulder  Keyboard - Left Ctrl
            actionMaps[(int)Action.OD_Boost] = new ActionMap();
            actionMaps[(int)Action.OD_Boost].keyboardKeys.Add(Keys.LeftControl);
            actionMaps[(int)Action.OD_Boost].gamePadButtons.Add(GamePadButtons.LeftShoulder);

            // Gamepad - Left Trigger  Keyboard - Left shift
            actionMaps[(int)Action.OD_Shield] = new ActionMap();
            actionMaps[(int)Action.OD_Shield].keyboardKeys.Add(Keys.LeftShift);
            actionMaps[(int)Action.OD_Shield].gamePadButtons.Add(GamePadButtons.LeftTrigger);

            // Gamepad - Right Trigger  Keyboard - Right shift
            actionMaps[(int)Action.OD_Overclock] = new ActionMap();
            // RightShift is shared with Marketplace.
            actionMaps[(int)Action.OD_Overclock].keyboardKeys.Add(Keys.RightShift);
            actionMaps[(int)Action.OD_Overclock].gamePadButtons.Add(GamePadButtons.RightTrigger);

        }

        /// <summary>
        /// Checks to see if the action is currently pressed
        /// the pressed relates to hold
        /// </summary>
        /// <param name="action">Action Label from <see cref="InputManager.Action">InputManager.Action</see></param>
        /// <returns></returns>
        public static bool IsActionPressed(PlayerIndex idx, Action action)
        {
            // Keyboard bindings are not tied to a player, so a held key makes this true for every
            // player index.
            return IsActionMapPressed(idx, actionMaps[(int)action]);
        }
        /// <summary>
        /// Checks to see if the action is newly triggered
        /// </summary>
        /// <param name="action">Action Label from <see cref="InputManager.Action">InputManager.Action</see></param>
        /// <returns></returns>
        public static bool IsActionTriggered(PlayerIndex idx, Action action)
        {
            return IsActionMapTriggered(idx, actionMaps[(int)action]);
        }
        /// <summary>
        /// Returns the first player, in One to Four order, for which the action newly fired, or -1.
        /// A keyboard trigger therefore always reports 0 (PlayerIndex.One).
        /// </summary>
        public static int IsActionTriggered(Action action)
        {
            List<PlayerIndex> players = GetValues<PlayerIndex>();
            foreach (var player in players)
            {
                if (IsActionTriggered(player, action))
                {
                    return (int)player;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns true on the first matching binding: keyboard keys first, then pad buttons. Empty
        /// lists fall through to false.
        /// </summary>
        private static bool IsActionMapPressed(PlayerIndex idx, ActionMap actionMap)
        {
            int index = 0;
            // first, check keyboard for given keys
            for (index = 0; index < actionMap.keyboardKeys.Count; index++)
            {
                if (IsKeyPressed(actionMap.keyboardKeys[index]))
                {
                    return true;
                }
            }

            // A disconnected pad's cached buttons are ignored, so only the keyboard can satisfy
            // the action for that player.
            if (currentGamePadStates[(int)idx].IsConnected)
            {
                for (index = 0; index < actionMap.gamePadButtons.Count; index++)
                {
                    if (IsGamePadButtonPressed(idx, actionMap.gamePadButtons[index]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsActionMapTriggered(PlayerIndex idx, ActionMap actionMap)
        {
            int index = 0;
            // first, check keyboard for given keys
            for (index = 0; index < actionMap.keyboardKeys.Count; index++)
            {
                if (IsKeyTriggered(actionMap.keyboardKeys[index]))
                {
                    return true;
                }
            }

            if (currentGamePadStates[(int)idx].IsConnected)
            {
                for (index = 0; index < actionMap.gamePadButtons.Count; index++)
                {
                    if (IsGamePadButtonTriggered(idx, actionMap.gamePadButtons[index]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Return true if the indicated player index
        /// is plugged in, false otherwise
        /// </summary>
        /// <param name="idx">gamepad index</param>
        /// <returns>returns true or false indicating if the 360 controller is plugged in</returns>
        public static bool IsConnected(PlayerIndex idx)
        {
            // Queries the hardware directly rather than the cached snapshot, so it can disagree
            // with the other checks until the next Update.
            return GamePad.GetState(idx).IsConnected;
        }

        /// <summary>
        /// Must run once before Update or any action query, since it creates the action table and
        /// the rumble helpers those calls index into.
        /// </summary>
        public static void Initialize()
        {
            ResetActionMaps();
            rumblePads = new RumbleHelper[4];
            for (int x = 0; x < rumblePads.Length; x++)
            {
                // Each helper is created and then asked to rumble its own pad with zero strength
                // for zero time.
                rumblePads[x] = new RumbleHelper();
                // stop any vibration per controller
                rumblePads[x].RumbleController((PlayerIndex)x, 0f, 0, 0);
            }
        }

        /// <summary>
        /// Update the input manager
        /// this accounts for mouse, keyboard, and xbox controllers
        /// </summary>
        public static void Update()
        {
            // Read the keyboard state.
            previousKeyboardState = currentKeyboardState;
            // Calling Update more than once per frame makes previous equal current, and triggered
            // checks then miss presses.
            currentKeyboardState = Keyboard.GetState();

            // Read the mouse state.
            previousMouseState = currentMouseState;
            currentMouseState = Mouse.GetState();

            // also check xbox controllers
            for (int i = 0; i < currentGamePadStates.Length; i++)
            {
                previousGamePadStates[i] = currentGamePadStates[i];
                // The circular dead zone is applied to both sticks together, on top of the
                // analogLimit threshold used for digital checks.
                currentGamePadStates[i] = GamePad.GetState((PlayerIndex)i, GamePadDeadZone.Circular);
            }
            // rumble for number of seconds
            for (int i = 0; i < rumblePads.Length; i++)
            {
                // Advances each helper by the frame time so timed rumbles can expire.
                rumblePads[i].Update(Globals.FrameTime);
            }
        }

        public static void ClearRumble()
        {
            // Walks the PlayerIndex values in order and calls SetVibration directly, without going
            // through the rumble helpers.
            for (PlayerIndex playerIndex = PlayerIndex.One; playerIndex <= PlayerIndex.Four; ++playerIndex)
            {
                GamePad.SetVibration(playerIndex, 0.0f, 0.0f);
            }
        }
    }
}
