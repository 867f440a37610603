using Microsoft.Xna.Framework;
using ContentAssembly;

namespace Particle3D
{
    /// <summary>
    /// A piece of debris that flies off spinning, trailing smoke, until its life is over.
    /// </summary>
    public class Projectile
    {
        private readonly ParticleSystem explosionParticles;
        private readonly ParticleSystem trailParticles;
        private ParticleEmitter trailEmitter;
        private Vector3 position;
        private Vector3 velocity;
        private Matrix orientation;
        private float age;

        /// <summary>
        /// The particles it bursts into at its end, and those of its trail (smoke when none is given).
        /// </summary>
        public Projectile(ParticleSystem explosionParticles, ParticleSystem trailParticles)
        {
            this.explosionParticles = explosionParticles;
            this.trailParticles = trailParticles;
            ProjectileLifespan = 1.5f;
            TrailParticlesPerSecond = 10f;
            AngularVelocity = Quaternion.Identity;
        }

        public float ProjectileLifespan { get; set; }

        public float TrailParticlesPerSecond { get; set; }

        /// <summary>
        /// The turn it makes each second.
        /// </summary>
        public Quaternion AngularVelocity { get; set; }

        public InstancedModel Model { get; set; }

        /// <summary>
        /// Sets off from the position along the transform's up axis.
        /// </summary>
        public void Spawn(Vector3 origin, Matrix transform, float speed)
        {
            position = origin;
            orientation = transform;
            orientation.Translation = Vector3.Zero;
            velocity = Vector3.Normalize(transform.Up)*speed;
            age = 0f;
            trailEmitter = new ParticleEmitter(TrailParticlesPerSecond, origin);
            trailEmitter.AddParticleSystem(trailParticles ?? ParticleManager.GetParticleSystem("Particles/SmokeTrail"));
        }

        /// <summary>
        /// Moves it on; false once its life is over.
        /// </summary>
        public bool Update(float frametime)
        {
            age += frametime;
            position += velocity*frametime;
            orientation *= Matrix.CreateFromQuaternion(Quaternion.Slerp(Quaternion.Identity, AngularVelocity, frametime));
            trailEmitter.Update(frametime, position, orientation);

            if (age < ProjectileLifespan)
                return true;

            if (explosionParticles != null)
                explosionParticles.AddParticle(position, velocity, orientation);
            return false;
        }

        public void Draw(GameTime gameTime, InstancedModelBatch instancedModelBatch)
        {
            var world = orientation;
            world.Translation = position;
            instancedModelBatch.Draw(Model, world, 1f - age/ProjectileLifespan, Vector3.Zero);
        }
    }
}
