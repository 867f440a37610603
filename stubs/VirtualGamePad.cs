// Stand-in for the Xbox 360 controller: an SDL virtual game controller, attached through the SDL2 that MonoGame bundles
// and held at rest, so that the game sees a connected pad on PlayerIndex.One; the keyboard bindings drive the game.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Input
{
    public static class VirtualGamePad
    {
        private const string Sdl = "libSDL2-2.0.so.0";
        private const int GameControllerType = 1;
        private static IntPtr joystick;

        [DllImport(Sdl)]
        private static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);

        [DllImport(Sdl)]
        private static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport(Sdl)]
        private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        /// <summary>
        /// Plugs the controller in, once; SDL must be running (it is once the Game exists).
        /// </summary>
        public static void Attach()
        {
            if (joystick != IntPtr.Zero) return;

            // SDL's gamepad layout: 6 axes (sticks and triggers) and 15 buttons
            var device = SDL_JoystickAttachVirtual(GameControllerType, 6, 15, 0);
            if (device >= 0)
                joystick = SDL_JoystickOpen(device);
        }

        /// <summary>
        /// Holds a button down or lets it go, by SDL's gamepad button number (0 A, 1 B, 2 X, 3 Y, 4 Back, 6 Start,
        /// 9 left shoulder, 10 right shoulder).
        /// </summary>
        public static void SetButton(int button, bool pressed)
        {
            SDL_JoystickSetVirtualButton(joystick, button, (byte) (pressed ? 1 : 0));
        }
    }
}
