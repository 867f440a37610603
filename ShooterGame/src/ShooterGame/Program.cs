using System;
using Microsoft.Xna.Framework;

namespace ShooterGame
{
    static class Program
    {
        /// <summary>
        /// The main game.
        /// </summary>
        public static Retribution game;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                using (game = new Retribution())
                {
                    game.Run();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
