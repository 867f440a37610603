/*
 * A unit of work that is done by a single Process call.
 */
using System.Diagnostics;

namespace Threading
{
    public interface ITask
    {
        void Process();
    }
}
