/*
 * Emits particles on a rotating ring whose radius swells and shrinks with Time, in the plane
 * chosen by Direction. Each point is turned by the caller's transform, moved to the emit position,
 * and only passed to the base emitter if it falls inside the camera's view. Time is not advanced
 * here, so the owner must set it as the wave progresses.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using ShooterGame;

namespace Particle3D
{
    /// <summary>
    /// Emits particles in a circular wave pattern at a fixed distance from origin
    /// </summary>
    public class PlanetSurfaceParticleEmitter : ParticleEmitter
    {
        /// <summary>
        /// Wave lifetime in seconds
        /// </summary>
        public float Time
        {
            get;
            set;
        }

        public Orientation Direction
        {
            get;
            set;
        }

        public enum Orientation
        {
            UP,
            RIGHT,
            FORWARD,
        }

        /// <summary>
        /// The base emitter is given the offset (0, 0, 2500), the same scale as the largest ring
        /// radius.
        /// </summary>
        public PlanetSurfaceParticleEmitter(float particlesPerSecond)
            : base(particlesPerSecond, new Vector3(0, 0, 2500))
        {
            Time = 0.0f;
            Direction = Orientation.UP;
        }

        public override void EmitParticle(Vector3 position, Vector3 velocity, Matrix transform)
        {
            BoundingSphere particleBounds = new BoundingSphere(Vector3.Zero, 1.0f);

            Vector3 pos;
            Vector3 offset = Vector3.Zero;

            // The radius follows sqrt(sin(Time·π)) × 2500. It is 0 at Time 0 and 1 and peaks at
            // 2500 at Time 0.5. For example, Time 0.25 gives about 2102.
            float radius = (float)Math.Sqrt(Math.Sin(Time * Math.PI));
            radius *= 2500;

            float angle;

            // Places about one point per 100 units of radius, plus one. For example, a radius of
            // 2102 gives 22 points around the ring.
            int iterations = (int)(radius / 100) + 1;
            // Rotates the whole ring by π/4 per unit of the base emitter's timeElapsed, so the
            // points sweep around over time.
            float timeAngle = (float) timeElapsed * MathHelper.PiOver4;
            for (int i = 0; i < iterations ; i++)
            {
                angle = ((float) i / (float) iterations) * MathHelper.TwoPi;

                if (Direction == Orientation.UP)
                {
                    offset.X = (float)Math.Cos(angle + timeAngle) * radius;
                    offset.Z = (float)Math.Sin(angle + timeAngle) * radius;
                }
                else if (Direction == Orientation.RIGHT)
                {
                    offset.Y = (float)Math.Cos(angle + timeAngle) * radius;
                    offset.Z = (float)Math.Sin(angle + timeAngle) * radius;
                }
                else
                {
                    offset.X = (float)Math.Cos(angle + timeAngle) * radius;
                    offset.Y = (float)Math.Sin(angle + timeAngle) * radius;
                }
                
                // TransformNormal applies only the rotation and scale of the transform. The
                // translation comes from adding position afterwards.
                pos = Vector3.TransformNormal(offset, transform);
                pos += position;
                
                particleBounds.Center = pos;

                // A 1-unit sphere at each point is tested against the camera, so points outside
                // the view emit nothing.
                if (GameUtil.IsVisible(particleBounds, Globals.Camera))
                    base.EmitParticle(pos, velocity, transform);
            }
        }

    }
}
