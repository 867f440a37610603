/*
 * Emits a burst of particles at random points inside a disk around the emit position. The disk
 * lies flat in the transform's XZ plane, or is tipped 90° about X for FORWARD. Each particle's
 * velocity gets an extra push along the transform's Up axis that is strongest at the center and
 * zero at the rim. The number of particles per call grows with Radius × Density.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Particle3D
{
    /// <summary>
    /// Emits particles in a disk pattern uniformly
    /// </summary>
    public class DiskParticleEmitter : ParticleEmitter
    {
        /// <summary>
        /// Radius of disk
        /// </summary>
        public float Radius
        {
            get;
            protected set;
        }

        /// <summary>
        /// Density of the particles on disk
        /// </summary>
        public float Density
        {
            get;
            protected set;
        }

        public Orientation Direction
        {
            get;
            protected set;
        }

        public enum Orientation
        {
            UP,
            FORWARD
        }

        /// <summary>
        /// Uses the default density of 0.01. For example, a radius of 500 gives 6 particles per
        /// call.
        /// </summary>
        public DiskParticleEmitter(float particlesPerSecond, Orientation orientation, float radius)
            : this(particlesPerSecond, orientation, radius, 0.01f)
        { }

        public DiskParticleEmitter(float particlesPerSecond, Orientation orientation, float radius, float density)
            : base (particlesPerSecond, Vector3.Zero)
        {
            Radius = radius;
            Density = density;
            Direction = orientation;
        }

        public override void EmitParticle(Vector3 position, Vector3 velocity, Matrix transform)
        {
            Vector3 pos = Vector3.Zero;
            
            // Emit particles in the circle
            int iterations = (int)(Radius * Density + 1);
            float radius;
            
            // In radians
            float angle;
            Vector3 up;

            switch(Direction)
            {
                case Orientation.FORWARD:
                    // The extra X rotation is applied before the caller's transform, so the disk
                    // tips inside the caller's frame.
                    transform = Matrix.CreateRotationX(MathHelper.ToRadians(90)) * transform;
                    break;
            }
            


            for (int i = 0; i < iterations; i++)
            {
                // The radius is drawn uniformly along the radius rather than by area, so points
                // land more densely near the center.
                radius = ((float)ParticleManager.random.NextDouble() * Radius);
                angle = ((float)ParticleManager.random.NextDouble() * MathHelper.TwoPi);

                pos.X = (float)Math.Cos(angle) * radius;
                pos.Y = 0;
                pos.Z = (float)Math.Sin(angle) * radius;

                pos = Vector3.TransformNormal(pos, transform);
                // The push is Radius minus the distance from the center. For example, with Radius
                // 100 a point at 30 gets 70 along transform.Up, and a point on the rim gets none.
                up = transform.Up * (Radius - radius);
                base.EmitParticle(pos + position, velocity + up, transform);
            }        
        }
    }
}
