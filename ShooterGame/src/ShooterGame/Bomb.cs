/*
 * A flat bomb blast that damages entities and removes bullets beyond a plane cut through the
 * world, then lingers as two spinning shell models that shrink to nothing. InitializeBomb calls
 * Initialize, which places the plane and applies damage once, then adds sparks, a screen flash and
 * a sound. Health works as a millisecond countdown from LIFETIME: Think drains it and marks the
 * entity for deletion at zero, and Draw reads it to scale the models.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using ContentAssembly;
using Particle3D;

namespace ShooterGame
{
    public class Bomb : Entity
    {
        protected InstancedModel[] models = new InstancedModel[2];
        /// <summary>
        /// Lifetime in milliseconds; Health starts here and Think subtracts elapsed milliseconds
        /// from it.
        /// </summary>
        const int LIFETIME = 1000;

        public override bool IsInteractable
        {
            get { return false; }
        }

        public override Matrix Transform
        {
            get { return Matrix.CreateFromQuaternion(Origin); }
        }

        public override void LoadContent()
        {
            base.LoadContent();

            models[0] = ThreadSafeContentManager.LoadContent<InstancedModel>("Models/Projectiles/SmallBomb");
            models[1] = ThreadSafeContentManager.LoadContent<InstancedModel>("Models/Projectiles/SmallBombShell");

            for (int i = 0; i < models.Length; i++)
            {
                models[i].Initialize(Globals.GraphicDevice);
                models[i].SetRenderState("SourceBlend", Blend.SourceAlpha);
                models[i].SetRenderState("DestinationBlend", Blend.One);
                models[i].SetRenderState("EnableCulling", false);
                models[i].SetRenderState("DepthBufferWriteEnable", false);
            }

            // Requested here so the sparks system already exists when InitializeBomb uses it.
            ParticleManager.GetParticleSystem("Particles/BombSparks");
        }

        public override void PrepareToDrop()
        {
            PrepareToDrop(0.0f /* spawnheight */, 0.0f /* wait */, 1.0f /* dropspeed */);
        }

        private void Initialize(Entity owner, Quaternion origin, float distance)
        {
            Spawn(origin);
            Owner = owner;
            // Puts the blast centre on the radial line through Origin at radius 2500 - distance,
            // e.g. distance 625 gives radius 1875.
            absBounds.Center = Vector3.Normalize(LinearOrigin) * (2500.0f - distance);
            absBounds.Radius = 0.0f;
            Health = LIFETIME;
            // Damage is applied only once, at initialization, not on later frames.
            DamageTargets();
        }

        public void InitializeBomb(Entity owner, Quaternion origin, float distance)
        {
            Initialize(owner, origin, distance);

            float normalized = Math.Min(distance / 2500.0f, 1.0f);
            // normalized is capped at 1, and scale is twice its square root: distance 625 gives
            // normalized 0.25, scale 1.0 and ceil(20 × 0.25) = 5 sparks.
            float scale = (float)Math.Sqrt(normalized) * 2.0f;

            ParticleManager.AddHalfSphereEffect(
                ParticleManager.GetParticleSystem("Particles/BombSparks"),
                Vector3.Zero, 2500.0f, base.Transform,
                400.0f, (int)Math.Ceiling(20.0f * normalized), scale);

            ScreenEffect.Dissolve(BlendState.Additive, 0.1f, 0.0, 0.5, Color.White, Color.White);
            AudioManager.PlayCue("Bomb");
        }

        public void DamageTargets()
        {
            Plane infinitePlane = new Plane();
            // The normal points toward the world centre, and D makes the plane pass through
            // absBounds.Center.
            infinitePlane.Normal = -Vector3.Normalize(LinearOrigin);
            infinitePlane.D = -Vector3.Dot(absBounds.Center, infinitePlane.Normal);

            // Iterates backwards so the list can shrink during ApplyDamage without skipping
            // entries.
            for (int i = Program.game.SpawnedEntities.Count - 1; i >= 0; i--)
            {
                Entity entity = Program.game.SpawnedEntities[i];
                if (entity == this || entity is SuperBomb || entity is AIPickup) continue;

                if (entity.IsBoss && !entity.IsInteractable) continue;

                PlaneIntersectionType intersect = infinitePlane.Intersects(entity.AbsBounds);

                // Back and Intersecting pass this test, so everything on or farther out than the
                // plane from the world centre is hit.
                if (intersect >= PlaneIntersectionType.Back)
                {
                    entity.ApplyDamage(this, 100, BulletManager.WeaponType.BOMB);
                }
            }

            // destroy bullets when the bomb goes off
            foreach (Entity entity in BulletManager.SpawnedBullets)
            {
                if (entity == this || entity is SuperBomb || entity is AIPickup) continue;
                PlaneIntersectionType intersect = infinitePlane.Intersects(entity.AbsBounds);

                if (intersect >= PlaneIntersectionType.Back)
                {
                    // Bullets beyond the plane are only marked for deletion, not damaged.
                    entity.DeleteEntity = true;
                }
            }
        }

        public override void Think(float frametime)
        {
            Health -= (int)(frametime * 1000f);
            if (Health <= 0)
            {
                DeleteEntity = true;
            }
        }

        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            float scale, rotation;
            float seconds = spawnTime + timeElapsed;

            base.Draw(instancedModelBatch);

            Matrix world = Transform;
            Matrix rotationMatrix;
            for (int i = 0; i < models.Length; i++)
            {
                // Health / LIFETIME maps the remaining time to a scale from 1.5 down to 0, e.g.
                // 500 ms left gives 0.75; models are skipped at zero.
                float t = Health / (float)LIFETIME;
                scale = MathHelper.Lerp(0.0f, 1.5f, t);
                if (scale <= 0.0f) continue;

                // Even-indexed models spin at -π radians per unit of seconds and odd ones at +π,
                // so the bomb and its shell turn in opposite directions.
                rotation = (i % 2 == 0) ? -1 : 1;
                rotationMatrix = Matrix.CreateRotationZ((seconds * MathHelper.Pi) * rotation);

                instancedModelBatch.Draw(models[i], rotationMatrix * world, scale, Vector3.Zero);
            }
        }
    }
}
