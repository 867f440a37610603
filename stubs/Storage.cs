// Stand-in for the Xbox 360 storage device (XNA's Microsoft.Xna.Framework.Storage): the device is a folder of this
// machine, in the user's local application data, and each container a folder in it.
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        private readonly string root;

        private StorageDevice(string root)
        {
            this.root = root;
        }

        public bool IsConnected
        {
            get { return Directory.Exists(root); }
        }

        /// <summary>Chooses the device: the folder of this machine, made if it is missing; none when it can't be made.</summary>
        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            StorageDevice device = null;
            try
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ShooterGame");
                Directory.CreateDirectory(root);
                device = new StorageDevice(root);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
            }
            return new CompletedResult(device, callback, state);
        }

        /// <summary>The same folder for every player: this machine has one device.</summary>
        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return BeginShowSelector(callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice) ((CompletedResult) result).Result;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            var path = Path.Combine(root, displayName);
            Directory.CreateDirectory(path);
            return new CompletedResult(new StorageContainer(path), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer) ((CompletedResult) result).Result;
        }

        private class CompletedResult : IAsyncResult
        {
            public readonly object Result;

            public CompletedResult(object result, AsyncCallback callback, object state)
            {
                Result = result;
                AsyncState = state;
                AsyncWaitHandle = new ManualResetEvent(true);
                if (callback != null) callback(this);
            }

            public object AsyncState { get; private set; }

            public WaitHandle AsyncWaitHandle { get; private set; }

            public bool CompletedSynchronously
            {
                get { return true; }
            }

            public bool IsCompleted
            {
                get { return true; }
            }
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string path;

        internal StorageContainer(string path)
        {
            this.path = path;
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(path, file));
        }

        public void DeleteFile(string file)
        {
            File.Delete(Path.Combine(path, file));
        }

        public Stream CreateFile(string file)
        {
            return File.Create(Path.Combine(path, file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(Path.Combine(path, file), mode);
        }

        /// <summary>
        /// Writes go straight to the folder's files, so disposing commits nothing here; in XNA a
        /// container's changes are committed only when it is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
