// Stand-in for the Xbox Live guide and gamer profiles (XNA's Microsoft.Xna.Framework.GamerServices), which exist only on
// an Xbox 360: one local profile signed in on this machine, an unpaid (trial) game, and a marketplace that sells nothing.
using System;
using System.Text.RegularExpressions;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        private static bool isTrialMode = true;

        /// <summary>The game is never bought here: true, always.</summary>
        public static bool IsTrialMode
        {
            get { return isTrialMode; }
        }

        /// <summary>No system overlay ever covers the game here.</summary>
        public static bool IsVisible
        {
            get { return false; }
        }

        public static bool IsScreenSaverEnabled { get; set; }

        public static void ShowMarketplace(PlayerIndex player)
        {
            throw new GamerPrivilegeException("The marketplace is not available on this machine.");
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            throw new GamerPrivilegeException("Xbox LIVE is not available on this machine.");
        }
    }

    public class Gamer
    {
        private static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        public string Gamertag { get; protected set; }

        public static SignedInGamerCollection SignedInGamers
        {
            get { return signedInGamers; }
        }
    }

    /// <summary>The profiles signed in on each controller: the local profile on the first one.</summary>
    public class SignedInGamerCollection
    {
        private readonly SignedInGamer local = new SignedInGamer(PlayerIndex.One);

        public SignedInGamer this[PlayerIndex index]
        {
            get { return index == local.PlayerIndex ? local : null; }
        }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        internal SignedInGamer(PlayerIndex index)
        {
            PlayerIndex = index;
            var name = Regex.Replace(Environment.UserName ?? string.Empty, "[^A-Za-z0-9 _-]", string.Empty);
            Gamertag = name.Length > 0 ? name : "Player";
            Privileges = new GamerPrivileges();
            GameDefaults = new GameDefaults();
        }

        public PlayerIndex PlayerIndex { get; private set; }

        public bool IsSignedInToLive
        {
            get { return false; }
        }

        public GamerPrivileges Privileges { get; private set; }

        public GameDefaults GameDefaults { get; private set; }
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent
        {
            get { return false; }
        }
    }

    public class GameDefaults
    {
        public bool MoveWithRightThumbStick
        {
            get { return false; }
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; private set; }
    }

    /// <summary>The component that ran the console's services: here it plugs in the stand-in controller.</summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
            Microsoft.Xna.Framework.Input.VirtualGamePad.Attach();
        }
    }

    public class GamerPrivilegeException : Exception
    {
        public GamerPrivilegeException(string message)
            : base(message)
        {
        }
    }
}
