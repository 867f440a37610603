/*
 * These are bit flags that can be ORed together; for example, NO_PLAYER | NO_HUD gives 17.
 */
namespace ShooterGame
{
    public static class CaptureFlags
    {
        public const int 
            NO_PLAYER = 1 << 0,
            NO_SKYBOX = 1 << 1,
            NO_ENEMIES = 1 << 2,
            NO_ORBIT = 1 << 3,
            NO_HUD = 1 << 4;
    }
}
