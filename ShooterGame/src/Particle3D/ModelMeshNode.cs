/*
 * Links a particle emitter to the model mesh it follows.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Particle3D
{
    public struct ModelMeshNode
    {
        public ParticleEmitter emitter;
        public ModelMesh reference;
    }
}
