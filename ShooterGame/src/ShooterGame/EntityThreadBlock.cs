/*
 * Runs UpdatePhysics and then Think for each entity in one slice of SpawnedEntities. Start=10,
 * Count=5 processes entities 14 down to 10.
 */
using Microsoft.Xna.Framework;

namespace ShooterGame
{
    internal class EntityThreadBlock : Threading.ITask
    {
        public int Start { get; set; }

        public int Count { get; set; }

        public float Frametime { get; set; }

        void Threading.ITask.Process()
        {
            for (int e = Count - 1 + Start; e >= Start; e--)
            {
                Program.game.SpawnedEntities[e].UpdatePhysics(Frametime);
                Program.game.SpawnedEntities[e].Think(Frametime);
            }
        }
    }
}
