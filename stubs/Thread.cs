// Stand-in for the Xbox 360 runtime's Thread.SetProcessorAffinity: there a thread was pinned to one of the console's
// hardware threads; here the system schedules threads itself.
namespace System.Threading
{
    public static class ThreadExtensions
    {
        public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
        {
        }
    }
}
