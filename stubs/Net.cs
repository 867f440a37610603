// Stand-in for Xbox Live networking (XNA's Microsoft.Xna.Framework.Net) and for the game's Xbox Live high-score
// sharing (Highscores2.Network): there are no peers here, so no session is ever made and no event is raised.
using System;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkGamer
    {
    }

    public class LocalNetworkGamer : NetworkGamer
    {
    }

    public class PacketReader
    {
    }
}

namespace Highscores2
{
    public class SessionEstablishedEventArgs : EventArgs
    {
    }

    public class GamerEventArgs : EventArgs
    {
    }

    public class Network
    {
        public static Network Instance { get; private set; }

        public event EventHandler SessionDisconnected;
        public event SessionEstablishedHandler SessionEstablished;
        public event EventHandler TryingConnection;
        public event GamerEventHandler GamerJoined;
        public event GamerEventHandler GamerLeft;

        public static Network Attach(Game game)
        {
            if (Instance == null) Instance = new Network();
            return Instance;
        }

        /// <summary>Offers the local high scores to the peers of a session: there are none here.</summary>
        public void ShareSomeHighscores()
        {
        }
    }

    public delegate void SessionEstablishedHandler(object sender, SessionEstablishedEventArgs e);
    public delegate void GamerEventHandler(object sender, GamerEventArgs e);
}
