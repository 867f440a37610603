/*
 * Runs save and load jobs on a worker thread and picks the storage device from the game's Update
 * loop. Jobs go into three locked lists: generic jobs always run on the worker, IO jobs run there
 * only once a selected device is connected, and main jobs run on the game thread inside Update.
 * Update wakes the worker whenever jobs remain and it is idle, polls the device once a second, and
 * shows the device selector until one is picked or refused. SetPlayerIndex must be called before
 * Update does any of this.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;


namespace FileIO
{
    public class Storage : GameComponent
    {
        /// <summary>
        /// Set by the constructor so static helpers such as GetStorageContainer can reach the
        /// device.
        /// </summary>
        public static Storage Instance;
        Game gameInstance;

        PlayerIndex controller;
        bool controllerInitialized;

        IAsyncResult asyncResult;
        StorageDevice device;

        enum DeviceState
        {
            STORAGE_SELECT,
            STORAGE_CONNECTED,
            STORAGE_REFUSED,
        }
        DeviceState deviceState;

        /// <summary>
        /// Seconds left until the next check that the device is still connected.
        /// </summary>
        float checkConnection;

        Thread thread;
        AutoResetEvent todo;
        /// <summary>
        /// The task that last threw; if the same task fails while it is held here, it is skipped
        /// instead of retried.
        /// </summary>
        Task failingAction;
        bool disposed;
        public StorageDevice Device { get { return device; } }
        /// <summary>
        /// Filled by the constructor with the executing assembly's name followed by " Save Data".
        /// </summary>
        public static string CONTAINER_NAME = string.Empty;
		public delegate void Task();

        public event EventHandler StorageDeviceSelected;
        public event EventHandler StorageDeviceRefused;

        public bool IsWorking
        {
            get;
            protected set;
        }

        public bool HasTasksToProcess
        {
            get
            {
                // Main-thread tasks are not counted here.
                return IsWorking || threadTasks.Count > 0 || genericThreadTasks.Count > 0;
            }
        }
        List<Task> threadTasks = new List<Task>();
        List<Task> genericThreadTasks = new List<Task>();
        List<Task> mainTasks = new List<Task>();
        
        public Storage(Game game)
            : base(game)
        {
            Instance = this;
            CONTAINER_NAME = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " Save Data";
            // The worker starts now and blocks on this event until a task is queued or Dispose
            // wakes it.
            todo = new AutoResetEvent(false);
            thread = new Thread(Worker);
            thread.Name = "Storage";
            thread.Start();
            gameInstance = game;
            // Because it registers itself, the caller only constructs the object and the game
            // drives its Update.
            game.Components.Add(this);
            disposed = false;
        }

        ~Storage()
        {
            Instance = null;
        }

        public override void Initialize()
        {
            controllerInitialized = false;
            deviceState = DeviceState.STORAGE_SELECT;
            asyncResult = null;
            device = null;
            disposed = false;
            checkConnection = 0.0f;
            mainTasks.Clear();
            threadTasks.Clear();
            genericThreadTasks.Clear();
            foreach (GameComponent component in base.Game.Components)
            {
                if (typeof(GamerServicesComponent).IsAssignableFrom(component.GetType()))
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
                gameInstance.Components.Remove(this);
                // disposed is already true, so the woken worker finishes its current pass and
                // leaves its loop, letting Join return.
                todo.Set();
                thread.Join();
                todo.Close();
                thread = null;
                todo = null;
            }
        }

        /// <summary>
        /// Takes tasks from the front in order. When one throws, the loop stops: a first failure
        /// puts the task back at the front to be retried on the next pass, and a second failure in
        /// a row drops it. Remaining tasks wait until the worker is signalled again.
        /// </summary>
        void WorkThroughTasks(List<Task> tasks)
        {
            Task target = null;
            IsWorking = true;
            try
            {
                while(tasks.Count > 0 )
                {
                    lock (tasks)
                    {
                        target = tasks[0];
                        tasks.RemoveAt(0);
                    }
                    target();
                    // A success clears the record, so only back-to-back failures of the same task
                    // count as failing twice.
                    failingAction = null;
                }
            }
            catch (Exception e)
            {
                if (target != null)
                {
					if (target == failingAction)
					{
						Highscores2.DebugTrace.WriteLine(
							string.Format("Action failed twice: {0}; skipping.", e.ToString()));
						failingAction = null;
					}
					else
					{
						failingAction = target;
						lock (tasks)
						{
							tasks.Insert(0, target);
						}
					}
                }
            }
            IsWorking = false;
        }

        /// <summary>
        /// Blocks the calling thread until the container opens; returns null if opening throws, for
        /// example when no device has been selected yet.
        /// </summary>
        public static StorageContainer GetStorageContainer()
        {
            try
            {
                IAsyncResult result = Instance.Device.BeginOpenContainer(CONTAINER_NAME, null, null);
                result.AsyncWaitHandle.WaitOne();
                result.AsyncWaitHandle.Close();
                return Instance.Device.EndOpenContainer(result);
            }
            catch (Exception e)
            {
                Highscores2.DebugTrace.WriteLine(e.ToString());
            }
            return null;
        }

        void Worker()
        {
            // Pins the worker to hardware thread 3 on the Xbox 360.
            Thread.CurrentThread.SetProcessorAffinity(new int[] { 3 });
            while (!disposed)
            {
                todo.WaitOne();
                // Generic tasks run whatever the device state; IO tasks are discarded once storage
                // is refused and otherwise kept until a device is available.
                WorkThroughTasks(genericThreadTasks);
                if (UserRefusedStorage)
                {
                    lock (threadTasks)
                    {
                        threadTasks.Clear();
                    }
                }
                else if (IsDeviceAvailable)
                {
                    WorkThroughTasks(threadTasks);
                }
            }
        }

        protected void Queue(Task task, List<Task> queue)
        {
            lock (queue)
            {
                queue.Add(task);
            }
        }

        /// <summary>
        /// IO tasks run only after a device is connected; until then they stay queued.
        /// </summary>
        public void QueueIOTask(Task task)
        {
            Queue(task, threadTasks);
            TriggerIOTasks();
        }

        public void QueueAsyncTask(Task task)
        {
            Queue(task, genericThreadTasks);
            TriggerIOTasks();
        }

        /// <summary>
        /// Main tasks do not signal the worker; they run in the next Update that the Guide does not
        /// block.
        /// </summary>
        public void QueueMainTask(Task task)
        {
            Queue(task, mainTasks);
        }

        public void TriggerIOTasks()
        {
            todo.Set();
        }

        public void SetPlayerIndex(PlayerIndex player)
        {
            controllerInitialized = true;
            controller = player;
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            if (!controllerInitialized)
                return;

            // Counts down frame time; once a second, a device that was unplugged is forgotten,
            // which sends Update back to the selector.
            checkConnection -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (checkConnection <= 0.0f)
            {
                checkConnection = 1.0f;
                if (device != null && !device.IsConnected)
                {
                    deviceState = DeviceState.STORAGE_SELECT;
                    device = null;
                }
            }

            // While the Guide is open nothing further runs, neither main tasks nor the selector.
            if (Guide.IsVisible)
                return;

            while (mainTasks.Count > 0)
            {
                Task target;
                lock (mainTasks)
                {
                    target = mainTasks[0];
                    mainTasks.RemoveAt(0);
                }
                target();
            }

            // Re-signals the worker in case a failed task left jobs queued after its pass ended.
            if (!IsWorking && HasTasksToProcess)
            {
                TriggerIOTasks();
            }

            // Once refused, the selector is never shown again unless Initialize resets the state.
            if (device != null || deviceState == DeviceState.STORAGE_REFUSED)
                return;

            if ((asyncResult == null) && (deviceState == DeviceState.STORAGE_SELECT))
            {
                asyncResult = StorageDevice.BeginShowSelector(controller, null, null);
            }

            if (asyncResult != null && asyncResult.IsCompleted)
            {
                device = StorageDevice.EndShowSelector(asyncResult);
                asyncResult = null;
                // A null result means the player cancelled the selector; this refusal also makes
                // the worker discard IO tasks.
                if (device != null)
                {
                    deviceState = DeviceState.STORAGE_CONNECTED;
                    if (StorageDeviceSelected != null)
                        StorageDeviceSelected(this, EventArgs.Empty);
                }
                else
                {
                    deviceState = DeviceState.STORAGE_REFUSED;
                    device = null;
                    if (StorageDeviceRefused != null)
                        StorageDeviceRefused(this, EventArgs.Empty);
                }
            }
        }

        public bool IsReadyToSave
        {
            get { return (device != null && device.IsConnected); }
        }
        /// <summary>
        /// True only when the device is plugged in and the selector actually chose it.
        /// </summary>
        public bool IsDeviceAvailable
        {
            get
            {
                return IsReadyToSave && deviceState == DeviceState.STORAGE_CONNECTED;
            }
        }

        public bool UserRefusedStorage
        {
            get { return deviceState == DeviceState.STORAGE_REFUSED; }
        }
    }
}
