/*
 * An expanding ring that sweeps a plane across the world from its spawn point, damaging each
 * entity at most once and deleting enemy bullets beyond the plane. InitializeBomb sets a life of
 * two seconds from a fixed 5000-unit travel at MOVESPEED, makes a player owner invulnerable and
 * creates the trail emitter that Think needs. Each Think moves the ring centre along the line from
 * the spawn point through the world origin, sizes the ring by a sine of elapsed life and tests
 * entities against the plane through that centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

using ContentAssembly;
using Particle3D;
using RoQLib;

namespace ShooterGame
{
    public class SuperBomb : InstancedEntity
    {
        private const float MOVESPEED       = 2500.0f;

        private Particle3D.PlanetSurfaceParticleEmitter		trailEmitter;
        /// <summary>
        /// Entities already hit by this sweep, so none is damaged twice.
        /// </summary>
        private Containers.HashSet<Entity> alreadyDamaged;
		
		private Vector3 spawnPoint;
        private float lifetime;

        public override Boolean IsInteractable
        {
            get
            {
                return false;
            }
        }

        public override Matrix Transform
        {
            get
            {
                Matrix matrix = Matrix.CreateFromQuaternion(Origin * GameUtil.ROTATE_X_N90);
                // The ring model is scaled by the current radius and placed at the moving centre.
                matrix = Matrix.CreateScale(AbsBounds.Radius) * matrix * Matrix.CreateTranslation(AbsBounds.Center);
                return matrix;
            }
        }

        public override void LoadContent()
        {
            base.LoadContent();
            LoadModel("Models/Projectiles/BombRing");
            ParticleManager.GetParticleSystem("Particles/BombSparks");
            ParticleManager.GetParticleSystem("Particles/BombFlare");
            this.alreadyDamaged = new Containers.HashSet<Entity>(8);
        }

        public override void PrepareToDrop()
        {
            PrepareToDrop(0, 0, 0.25f);
        }

        private void Initialize(Entity owner, Quaternion origin, float distance)
        {
            Spawn(origin);
            Owner = owner;
            absBounds.Center = LinearOrigin;
            spawnPoint = LinearOrigin;
            absBounds.Radius = 0;
            // Travel time in seconds: 5000 / 2500 gives 2, and Health stores that as 2000 ms and
            // then only serves as the fixed total in Think.
            lifetime = distance / MOVESPEED;
            Health = (Int32)(lifetime * 1000);
        }
        public void InitializeBomb(Entity owner, Quaternion origin)
        {
            const float distance = 5000;

		    Initialize(owner, origin, distance);

            Program.game.SpawnSuperBombScreenEffect();

            if (owner is Player)
            {
                (owner as Player).AddInvulnerableTime(2);
            }
            ParticleManager.AddSphereEffect(ParticleManager.GetParticleSystem("Particles/BombSparks"), Vector3.Zero, MOVESPEED, 400, 20);

            this.trailEmitter = new PlanetSurfaceParticleEmitter(10);
            this.trailEmitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/BombFlare"));
            this.trailEmitter.Enabled = true;

            // Cleared because a pooled instance may still hold targets from an earlier detonation.
            this.alreadyDamaged.Clear();
            AudioManager.PlayCue("SuperBomb");
        }

        public override void Think(float frametime)
        {
            if (DeleteEntity)
                return;

            // Fraction of life used so far, from 0 at spawn to 1 at the end, e.g. 1 second left of
            // 2 gives 0.5; it is computed before lifetime is reduced.
            var lifeSpan        = MathHelper.Lerp(1.0f, 0.0f, (lifetime * 1000) / Health);

		    // Moves 2500 units per second away from the spawn point's direction, passing the world
		    // origin.
		    absBounds.Center     -= Vector3.Normalize(spawnPoint) * MOVESPEED * frametime;
            lifetime -= frametime;

		    // sqrt(sin(lifeSpan·π)) × 2500 grows from 0 to 2500 at half life and shrinks back to 0
		    // at the end.
		    absBounds.Radius     = (Single)Math.Sqrt(Math.Sin(lifeSpan * Math.PI));
		    absBounds.Radius    *= MOVESPEED;
            var computedPlane   = new Plane();
            computedPlane.Normal = -Vector3.Normalize(spawnPoint);
            // The plane faces away from the spawn side and passes through the ring centre.
            computedPlane.D = -Vector3.Dot(absBounds.Center, computedPlane.Normal);
            for(var pos = Program.game.SpawnedEntities.Count - 1; pos >= 0; pos--)
            {
                var target  = Program.game.SpawnedEntities[pos];
                // The owner, other super bombs and pickups are never damaged.
                if (target == this || target == Owner || target is SuperBomb || target is AIPickup)
                    continue;

                if (target.IsBoss && !target.IsInteractable)
                    continue;

                if (this.alreadyDamaged.Contains(target))
                    continue;

                var intersects = computedPlane.Intersects(target.AbsBounds);
                if (intersects >= PlaneIntersectionType.Back)
                {
                    target.ApplyDamage(this, 100, BulletManager.WeaponType.BOMB);
                    // Entities deleted by the hit are not recorded, so the set holds only
                    // survivors.
                    if (!target.DeleteEntity)
                        this.alreadyDamaged.Add(target);
                }
            }
            foreach(var bullet in BulletManager.SpawnedBullets)
            {
                // Only enemy bullets are removed, so the owner's team keeps firing through the
                // sweep.
                if (bullet.Team != EntityTeam.TEAM_ENEMY)
                    continue;

                var intersects = computedPlane.Intersects(bullet.AbsBounds);
                if (intersects >= PlaneIntersectionType.Back)
                {
                    bullet.DeleteEntity = true;
                }
            }
            // The set is cleared on expiry so the pooled instance starts empty.
            if (lifetime <= 0)
            {
                this.alreadyDamaged.Clear();
                DeleteEntity = true;
                return;
            }

            // The trail gets the life fraction as its time and is placed at the ring centre.
            this.trailEmitter.Time  = lifeSpan;
            this.trailEmitter.Update(frametime, absBounds.Center, base.Transform);
        }
    }
}
