/*
 * Keeps one shared, static registry of named sprite particle systems and a list of flying debris
 * projectiles, and offers prefab effects that emit particles into those systems. Initialize must
 * run first, because it creates the dictionary every other member reads. It also registers the
 * standard systems without loading them, so LoadContent can load them all once the device is
 * ready. Each frame, Update advances the projectiles and then any system that asks for updates.
 * Draw renders the projectiles and the ordinary systems, and DrawPostProcess renders the systems
 * flagged PostProcessed in a separate pass. Reset empties every system and drops all projectiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ShooterGame;
using ContentAssembly;

namespace Particle3D
{
    public class ParticleManager
    {
        /// <summary>
        /// Keyed by content path, such as "Particles/Sparks"; one system exists per path, created
        /// on first request.
        /// </summary>
        private static Dictionary<string, ParticleSystem> particleSystems;
        /// <summary>
        /// Debris chunks spawned by AddDebrisEffect; the manager holds each one until its Update
        /// returns false.
        /// </summary>
        private static List<Projectile> projectiles = new List<Projectile>();
        private static GraphicsDevice device;
        /// <summary>
        /// Uses the game's shared random source instead of keeping one of its own.
        /// </summary>
        public static ThreadSafeRandom random { get { return ShooterGame.GameUtil.RANDOM; } }

        /// <summary>
        /// The private constructor keeps outside code from creating instances; every member is
        /// static.
        /// </summary>
        private ParticleManager()
        {
            
        }

        public static void Initialize()
        {
            particleSystems = new Dictionary<string, ParticleSystem>();
            device = ThreadSafeContentManager.GetGraphicsDevice();

            // Passing false registers the system without loading its content; LoadContent later
            // loads all registered systems together.
            GetParticleSystem("Particles/RockDebris", false);
            GetParticleSystem("Particles/Explosion", false);
            GetParticleSystem("Particles/ExplosionSmoke", false);
            GetParticleSystem("Particles/SmokeTrail", false);
            GetParticleSystem("Particles/BlueFireTrail", false);
            GetParticleSystem("Particles/FireTrail", false);
            GetParticleSystem("Particles/Sparks", false);
            GetParticleSystem("Particles/WideSparks", false);
            GetParticleSystem("Particles/BombSparks", false);
            GetParticleSystem("Particles/PlayerBoost", false);
            GetParticleSystem("Particles/PlayerExplode", false);
            GetParticleSystem("Particles/Distortion", false);
            GetParticleSystem("Particles/Pickup", false);
        }

        /// <summary>
        /// Clears the particles in each registered system and discards all debris projectiles; the
        /// systems themselves stay registered.
        /// </summary>
        public static void Reset()
        {
            foreach( string s in particleSystems.Keys )
            {
                particleSystems[s].Reset();
            }
            projectiles.Clear();
        }

        /// <summary>Get a particle system</summary>
        /// <remarks>Loads the content if the system isn't found, but won't be sure to have updated properly</remarks>
        public static ParticleSystem GetParticleSystem(string name)
        {
            // Public lookups load content at once for a name not yet registered, so a prefab can
            // use a new system without waiting for LoadContent.
            return GetParticleSystem(name, true);
        }

        /// <summary>Get a particle system</summary>
        private static ParticleSystem GetParticleSystem(string name, bool loadcontent)
        {
            // A missing name is created and stored under a lock on the dictionary; an existing
            // entry is returned unchanged.
            if( particleSystems.ContainsKey(name) == false )
            {
                lock( particleSystems )
                {
                    particleSystems[name] = new SpriteParticleSystem(ShooterGame.Program.game, name);
                    if( loadcontent )
                    {
                        particleSystems[name].LoadContent(device);
                    }
                }
            }
            return particleSystems[name];
        }

        /// <summary>
        /// Loads content for every registered system, including those Initialize registered with
        /// loading deferred.
        /// </summary>
        public static void LoadContent()
        {
            foreach( ParticleSystem system in particleSystems.Values )
            {
                system.LoadContent(device);
            }
        }

        #region EffectPrefabs
        public static void AddSimpleExplosion( Vector3 origin, Matrix transform, int nfire, int nsmoke )
        {
            ParticleSystem bombspark = GetParticleSystem("Particles/Explosion");
            ParticleSystem bombsmoke = GetParticleSystem("Particles/ExplosionSmoke");

            // Want the amount of particles to add up to n, so we use the sqrt.
            // This is because AddHalfSphereEffect uses slices^2 for the total amount of particles.
            nfire = (int)Math.Ceiling(Math.Sqrt(nfire));

            // Worked example: nfire 6 becomes ceil(sqrt 6) = 3, so each call below emits 3 × 3 = 9
            // particles, 18 Explosion particles in all. The first ring starts 250 units out and
            // moves at 500; the second sits at the origin with no speed.
            AddHalfSphereEffect(bombspark, origin, 250f, transform, 500f, nfire);
            AddHalfSphereEffect(bombspark, origin, 0f, transform, 0f, nfire);

            // Smoke puffs all start at the origin at rest; an nsmoke of zero adds none.
            for( int i = 0; i < nsmoke; ++i )
            {
                bombsmoke.AddParticle(origin, Vector3.Zero, transform);
            }
        }

        public static void AddExplosion( Vector3 origin, Matrix transform)
        {
            // Six slices give 36 WideSparks particles over the default half sphere, placed at the
            // origin with no speed.
            AddHalfSphereEffect(GetParticleSystem("Particles/WideSparks"), origin, 0f, transform, 0f, 6);

            AddSimpleExplosion(origin, transform, 6, 0);

            ParticleSystem trail = GetParticleSystem("Particles/FireTrail");
            // A random direction with Y forced non-negative, then turned by the transform's
            // rotation and scale and normalized, so the trail leans into the upper half of local
            // space.
            Vector3 trailVelocity = GameUtil.GetRandomVector(1f, 1f, 1f);
            trailVelocity.Y = Math.Abs(trailVelocity.Y);
            trailVelocity = Vector3.Normalize(Vector3.TransformNormal(trailVelocity, transform));

            Vector3 trailPos = origin;
            // Eight FireTrail particles are spaced 60 units apart along that direction, so the
            // last one sits 420 units from the origin.
            for( int i = 0; i < 8; ++i )
            {
                trail.AddParticle(trailPos, Vector3.Zero, transform);
                trailPos += trailVelocity * 60f;
            }
        }

        public static void AddEpicExplosion( Vector3 origin, Matrix transform )
        {
            // Same as AddExplosion, plus one Distortion particle at the origin.
            AddExplosion(origin, transform);

            ParticleSystem blurSystem = GetParticleSystem("Particles/Distortion");
            blurSystem.AddParticle(origin, Vector3.Zero, transform);
        }

        public static void AddSphereEffect(ParticleSystem system, Vector3 origin, float velocity, int slices)
        {
            AddSphereEffect(system, origin, 0f, velocity, slices);
        }

        /// <summary>
        /// Emits slices × slices particles on a latitude and longitude grid; a zero or negative
        /// slice count emits nothing.
        /// </summary>
        public static void AddSphereEffect(ParticleSystem system, Vector3 origin, float offset, float velocity, int slices)
        {
            if( slices <= 0 )
            {
                return;
            }

            Vector3 normal;
            float ilat, ilon;

            // One slice step as a fraction. Each particle is jittered by up to half a step either
            // way, by the same amount on both angles.
            float ofs = 1f / slices;

            for( int x = 0; x < slices; ++x )
            {
                for( int y = 1; y <= slices; ++y )
                {
                    float oofs = (float)random.NextDouble() * ofs - ofs * 0.5f;
                    // The latitude fraction covers [0, 1) and is scaled to a full turn; the
                    // longitude fraction covers (0, 1] and is scaled to half a turn. Example: 2
                    // slices give latitudes 0 and π and longitudes π/2 and π, before a jitter in
                    // [-0.25, 0.25) is applied to each fraction.
                    ilat = (float)x / (float)slices + oofs;
                    ilon = (float)y / (float)slices + oofs;
                    normal = GameUtil.ConvertLatLongToNormal(ilat * MathHelper.TwoPi, ilon * MathHelper.Pi);
                    // Particles start offset along their normal and move along it at the given
                    // speed, in world space with an identity transform.
                    system.AddParticle(origin + normal * offset, normal * velocity, Matrix.Identity);
                }
            }
        }

        public static void AddHalfSphereEffect(ParticleSystem system, Vector3 origin, float offset, Matrix transform, float velocity, int slices)
        {
            AddHalfSphereEffect(system, origin, offset, transform, velocity, slices, MathHelper.Pi);
        }

        public static void AddHalfSphereEffect(ParticleSystem system, Vector3 origin, float offset, Matrix transform, float velocity, int slices, float coneAngle)
        {
            if( slices <= 0 )
            {
                return;
            }

            // The cone angle is limited to [0, π], and start centres the chosen span inside [0,
            // π]. The default π gives start 0; a cone of π/2 gives start π/4.
            coneAngle = MathHelper.Clamp(coneAngle, 0f, MathHelper.Pi);
            Vector3 normal;
            float start = (MathHelper.Pi - coneAngle) / 2f;
            float ilat, ilon;

            float ofs = 1f / slices;

            for( int x = 0; x < slices; ++x )
            {
                for( int y = 1; y <= slices; ++y )
                {
                    float oofs = (float)random.NextDouble() * ofs - ofs * 0.5f;
                    // Unlike AddSphereEffect, both angles are scaled by the cone angle and are
                    // already in radians, while the jitter is added unscaled. Example: 3 slices
                    // with a cone of π give latitudes 0, π/3 and 2π/3 and longitudes π/3, 2π/3 and
                    // π before jitter.
                    ilat = (float)x / (float)slices * coneAngle + start + oofs;
                    ilon = (float)y / (float)slices * coneAngle + start + oofs;
                    normal = GameUtil.ConvertLatLongToNormal(ilat, ilon);
                    // TransformNormal applies the rotation and scale of transform but not its
                    // translation, so directions follow the emitter's orientation while positions
                    // stay anchored at origin.
                    normal = Vector3.TransformNormal(normal, transform);
                    system.AddParticle(origin + normal * offset, normal * velocity, transform);
                }
            }
        }

        public static void AddPickupEffect( Vector3 origin, Matrix transform )
        {
            // 10 slices give 100 Pickup particles moving outward at 400.
            AddSphereEffect(GetParticleSystem("Particles/Pickup"), origin, 400, 10);
        }

        public static void AddImpactEffect( Vector3 origin, Matrix transform )
        {
            // 6 slices give 36 Sparks particles moving outward at 400.
            AddSphereEffect(GetParticleSystem("Particles/Sparks"), origin, 400, 6);
        }

        public static void AddDebrisEffect( Vector3 origin, Matrix transform )
        {
            // Two slices give four RockDebris particles; afterwards a single spinning rock chunk
            // is added as a projectile.
            AddSphereEffect(GetParticleSystem("Particles/RockDebris"), origin, 400, 2);

            // The debris model is fetched and initialized against the device on every call.
            InstancedModel imodel = ThreadSafeContentManager.LoadContent<InstancedModel>("Models/Rocks/Debris");
            imodel.Initialize(device);

            int extrachunks = 1;
            for( int i = 0; i < extrachunks; ++i )
            {
                Quaternion randomVel = GameUtil.GetRandomVelocity(MathHelper.TwoPi);
                Projectile proj = new Projectile(null, null);
                proj.ProjectileLifespan = 2f;
                proj.TrailParticlesPerSecond = 2f;
                // A random scale between 0.5 and 1 is applied before the caller's transform; the
                // lifespan is 2, and 20f is passed to Spawn.
                proj.Spawn( origin, GameUtil.GetRandomScaleTransform(0.5f, 1f)*transform, 20f );
                proj.AngularVelocity = GameUtil.NormalizeVelocity(randomVel, MathHelper.PiOver2);
                proj.Model = imodel;
                projectiles.Add(proj);
            }

        }
        #endregion

        public static void UpdateProjectiles(float frametime)
        {
            int i = 0;
            // The index advances only when a projectile survives, because RemoveAt shifts the next
            // projectile into slot i. A projectile whose Update returns false is dropped.
            while( i < projectiles.Count )
            {
                if( projectiles[i].Update(frametime) == false )
                {
                    projectiles.RemoveAt(i);
                }
                else
                {
                    ++i;
                }
            }
        }

        public static void Update(float frametime)
        {
            // Projectiles move before the particle systems update; systems with NeedsUpdates false
            // are skipped.
            UpdateProjectiles(frametime);

            foreach( ParticleSystem system in particleSystems.Values )
            {
                if( system.NeedsUpdates )
                {
                    system.Update(frametime);
                }
            }
        }

        public static Vector3 RandomPointOnCircle()
        {
            // Example: angle 0 gives (30, 40, 0). Every point lies on a circle of radius 30 in the
            // XY plane, centred at (0, 40, 0).
            double angle = random.NextDouble() * Math.PI * 2;
            float x = (float)Math.Cos(angle);
            float y = (float)Math.Sin(angle);

            return new Vector3(x * 30.0f, y * 30.0f + 40.0f, 0.0f);
        }

        public static void Draw(InstancedModelBatch instancedModelBatch)
        {
            foreach (Projectile p in projectiles)
            {
                p.Draw(Globals.gameTime, instancedModelBatch);
            }

            // Render state is saved and restored around the particle draws, so settings they
            // change don't carry into later drawing.
            RenderStateManager.SaveRenderState();
            foreach( ParticleSystem system in particleSystems.Values )
            {
                // Each system is drawn in exactly one pass: here when PostProcessed is false, and
                // in DrawPostProcess when it is true.
                if( system.PostProcessed == false )
                {
                    system.Draw(Globals.gameTime);
                }
            }
            RenderStateManager.RestoreRenderState();
        }

        public static void DrawPostProcess( InstancedModelBatch instancedModelBatch )
        {
            RenderStateManager.SaveRenderState();
            foreach( ParticleSystem system in particleSystems.Values )
            {
                if( system.PostProcessed )
                {
                    system.Draw(Globals.gameTime);
                }
            }
            RenderStateManager.RestoreRenderState();
        }
    }
}
