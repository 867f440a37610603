/*
 * Defines session kinds, a name-keyed marshalling interface and the delegate shape for packet
 * events in the high-score network layer; those for session and gamer events stand beside the
 * network stand-in, in stubs/Net.cs.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;

namespace Highscores2
{
    public enum SessionType {
        None,
        HighscoresOnly,
        GameOnly,
        HighscoresAndGame
    }

    public interface Marshal
    {
        /// <summary>
        /// Each overload takes the value by ref, so one routine can either read a named field or
        /// overwrite it.
        /// </summary>
        void Marshal(string name, ref DateTime date);
        void Marshal(string name, ref string txt);
        void Marshal(string name, ref int val);
        void Marshal(string name, ref bool val);
    }

    public delegate void PacketFunc(LocalNetworkGamer player, PacketReader reader, NetworkGamer sender, byte type);
}
