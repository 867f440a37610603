using System;
using System.Collections.Generic;
using System.Threading;
using ContentAssembly;
using Microsoft.Xna.Framework.GamerServices;

namespace Threading
{
    public class JobQueue
    {
        public static JobQueue Instance { get; private set; }

        /// <summary>
        /// Parameterless callback type. QueueAsyncTask wraps it in a DelegateTask so workers only
        /// deal with ITask.
        /// </summary>
        public delegate void Task();

        public bool IsWorking
        {
            get { return activeThreads > 0; }
        }

        public bool HasTasksToProcess
        {
            get { return IsWorking || threadTasks.Count > 0; }
        }

        public int ThreadCount { get { return workers.Count; } }

        private class WorkerThread
        {
            public Thread thread;
            public AutoResetEvent todo;
            public AutoResetEvent ready;
            /// <summary>
            /// Task that threw on its last run. NextTask hands it back first so it gets exactly one
            /// retry.
            /// </summary>
            public ITask failingAction;
            public int affinity;
        }

        private class DelegateTask : ITask
        {
            private JobQueue.Task func;

            public DelegateTask(Task t)
            {
                func = t;
            }

            void ITask.Process()
            {
                 func.Invoke(); 
            }
        }
        private bool initialized;
        private int activeThreads;

        private List<WorkerThread> workers = new List<WorkerThread>();
        private Queue<ITask> threadTasks = new Queue<ITask>();
        private Queue<ITask> mainTasks = new Queue<ITask>();

        public JobQueue()
        {
            Instance = this;
            initialized = false;
        }

        ~JobQueue()
        {
            Instance = null;
            ShutDown();
        }

        public void Initialize()
        {
            initialized = true;
            mainTasks.Clear();
            threadTasks.Clear();
            activeThreads = 0;

            // Four entries, so four workers, each pinned to the processor given here.
            int[] affinities = new int[] { 1, 4, 5, 3 };

            for (int i = 0; i < affinities.Length; i++)
            {
                WorkerThread thread = new WorkerThread();
                thread.todo = new AutoResetEvent(false);
                thread.ready = new AutoResetEvent(false);
                thread.thread = new Thread(ThreadFunc);
                thread.thread.Name = "Worker" + i.ToString();
                thread.affinity = affinities[i];
                thread.thread.Start(thread);
                workers.Add(thread);
            }
        }

        public void ShutDown()
        {
            initialized = false;
            for (int i = 0; i < workers.Count; i++)
            {
                workers[i].todo.Set(); //causes the thread to terminate
                workers[i].thread.Join();
                workers[i].todo.Close();
                workers[i].ready.Close();
                workers[i].thread = null; //clean up
                workers[i].todo = null;
            }
            workers.Clear();
        }

        private ITask NextTask(WorkerThread worker)
        {
            ITask action = null;

            if (worker.failingAction != null)
            {
                return worker.failingAction;
            }

            lock (threadTasks)
            {
                if (threadTasks.Count > 0)
                {
                    action = threadTasks.Dequeue();
                }
            }
            return action;
        }

        private void ThreadFunc(object self)
        {
            WorkerThread me = self as WorkerThread;
            ITask action;

            try
            {
                // If pinning fails, the exception is logged and the worker carries on unpinned.
                Thread.CurrentThread.SetProcessorAffinity(new int[] { me.affinity });
            }
            catch (Exception e)
            {
                Highscores2.DebugTrace.WriteLine(e.ToString());
            }

            while (initialized)
            {
                // The event resets automatically, so each Set allows one draining pass. A Set that
                // arrives while the worker is busy triggers one more pass later.
                me.todo.WaitOne();
                Interlocked.Increment(ref activeThreads);

                while ( (action = NextTask( me )) != null) {
                    try
                    {
                        action.Process();
                        me.failingAction = null;
                    }
                    catch (Exception e)
                    {
                        if (action != null)
                        {
                            // Second failure of the same task: it is dropped so the loop can move
                            // on to the rest of the queue.
                            if (action == me.failingAction)
                            {
                                Highscores2.DebugTrace.WriteLine(string.Format("Action failed twice: {0}; skipping.", e.ToString()));
                                me.failingAction = null;
                            }
                            else
                            {
                                me.failingAction = action;
                            }
                        }
                    }
                }

                Interlocked.Decrement(ref activeThreads);
                // Tells WaitForThreads that this worker has finished its pass.
                me.ready.Set();
            }
        }

        protected void Queue(ITask task, Queue<ITask> queue)
        {
            lock (queue)
            {
                queue.Enqueue(task);
            }
        }

        /// <summary>
        /// Queues a task without waking workers. It runs on the next TriggerWorkers, for example
        /// from Update once the pool is idle.
        /// </summary>
        public void QueueAsyncTaskNoTrigger(ITask task)
        {
            Queue(task, threadTasks);
        }

        public void QueueAsyncTask(Task task)
        {
            Queue(new DelegateTask(task), threadTasks);
            TriggerWorkers();
        }

        public void TriggerWorkers()
        {
            foreach (WorkerThread thread in workers)
            {
                thread.todo.Set();
            }
        }

        public void Update()
        {
            // While the system guide is shown, main tasks and waking the pool are both held back.
            if (Guide.IsVisible) return;

            while (mainTasks.Count > 0)
            {
                ITask task;
                lock (mainTasks)
                {
                    task = mainTasks.Dequeue();
                }
                task.Process();
            }

            // Picks up tasks queued without a trigger, or left over after workers went idle.
            if (!IsWorking && HasTasksToProcess)
            {
                TriggerWorkers();
            }
        }

        /// <summary>
        /// Blocks the caller until every worker has done one full draining pass, then runs main
        /// tasks through Update.
        /// </summary>
        public void WaitForThreads()
        {
            if (Guide.IsVisible || threadTasks.Count <= 0) return;

            foreach (WorkerThread thread in workers)
            {
                // Clears any ready signal left from an earlier pass so the waits below only return
                // for this pass.
                thread.ready.Reset();
            }
            TriggerWorkers();
            foreach (WorkerThread thread in workers)
            {
                thread.ready.WaitOne();
            }
            Update();
        }
    }
}
