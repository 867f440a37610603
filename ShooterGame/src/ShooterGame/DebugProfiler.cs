/*
 * Enter and Exit take a section name but have empty bodies, so calls do nothing.
 */
namespace ShooterGame
{ 
    public static class DebugProfiler
    {
        public static void Enter(string name)
        {

        }

        public static void Exit()
        { 

        }
    }
}
