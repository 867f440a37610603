/*
 * Shares rendering state, the camera, frame timing and three models as static fields. FrameTime
 * and TotalGameTime read gameTime, which must be assigned before they are used.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ContentAssembly;
using Microsoft.Xna.Framework.Content;

namespace ShooterGame
{
    public static class Globals
    {
        public static GraphicsDevice GraphicDevice;
        public static Resolution ScreenResolution;
        public static Viewport DefaultViewport;
        public static GameCamera Camera;
        public static GameTime gameTime;

        /// <summary>
        /// Seconds elapsed in the current frame as a float; for example, a step of 1/60 s gives
        /// about 0.0167.
        /// </summary>
        public static float FrameTime
        {
            get { return (float)gameTime.ElapsedGameTime.TotalSeconds; }
        }

        public static float TotalGameTime
        {
            get { return (float)gameTime.TotalGameTime.TotalSeconds; }
        }

        public static int CaptureMode { get { return 0; } }

        public static InstancedModel dropZoneModel;
        public static InstancedModel pathRingModel;
        public static InstancedModel targetLockModel;
    }
}
