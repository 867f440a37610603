using ContentAssembly;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShooterGame.Tests
{
    /// <summary>
    /// The game's content manager, reading the test data instead of the game's content.
    /// </summary>
    internal static class TestContent
    {
        public static void Use()
        {
            new ThreadSafeContentManager(new GameServiceContainer(), "Data/Content");
        }
    }
}
