/*
 * Chase AI whose Draw only forwards to AIChase, so it renders exactly like AIChase.
 */
using Microsoft.Xna.Framework;
using ContentAssembly;

namespace ShooterGame
{
    public class AIDebugChase : AIChase
    {
        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            base.Draw(instancedModelBatch);
        }
    }
}
