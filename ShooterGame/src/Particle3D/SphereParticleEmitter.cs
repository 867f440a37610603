/*
 * A particle emitter that, for each particle the base emitter asks for, sends a burst into every
 * attached particle system from a shell around the given position. In uniform mode the burst comes
 * from ParticleManager's half-sphere helper. Otherwise it is four particles in random directions,
 * each starting StartOffset from the position and moving outward at Velocity.
 */
using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Emits particles spherical-like uniformly across the surface
    /// </summary>
    public class SphereParticleEmitter : ParticleEmitter
    {
        public float StartOffset
        {
            get;
            set;
        }

        public float Velocity
        {
            get;
            set;
        }

        public bool Uniform
        {
            get;
            set;
        }

        /// <summary>
        /// The base emitter is given a zero offset, so bursts center on the emit position. By
        /// default they use uniform mode with no start offset and a speed of 400.
        /// </summary>
        public SphereParticleEmitter(float particlesPerSecond)
            : base(particlesPerSecond, new Vector3(0, 0, 0))
        {
            Uniform = true;
            StartOffset = 0.0f;
            Velocity = 400.0f;
        }

        public override void EmitParticle(Vector3 position, Vector3 velocity, Matrix transform)
        {
            foreach (ParticleSystem particleSystem in particleSystems)
            {
                if (Uniform)
                {
                    // Uses half sphere algorithm
                    ParticleManager.AddHalfSphereEffect(particleSystem, position, StartOffset, transform, Velocity, 2);
                }
                else
                {
                    // Use random directions
                    for (int i = 0; i < 4; i++)
                    {
                        // Normalizing the random vector leaves only a direction. Each of the four
                        // particles starts StartOffset along it and moves along it at Velocity.
                        Vector3 rndvector = Vector3.Normalize(ShooterGame.GameUtil.GetRandomVector(1, 1, 1));

                        particleSystem.AddParticle(position + rndvector * StartOffset,
                                                   rndvector * Velocity,
                                                   transform);
                    }
                }
            }
        }
    }
}
