/*
 * Base behavior for pickups that chase a Player target. Every step they spin by Spinrate, and they
 * award their points and play a pickup effect when they touch the player near the ground. Health
 * is used as a countdown in milliseconds: the pickup blinks during its last 10 seconds and is
 * deleted at zero or when collected. Without a valid target, its velocity eases back to identity.
 * Subclasses set the model, points and lifetime in Spawn and call InitializeBounds.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ContentAssembly;
using ShooterGame;

namespace ShooterGame
{
    /// <summary>
    /// A pickup intended for one purpose
    /// </summary>
    public class AIPickup : AIChase
    {
        /// <summary>
        /// Rotation applied per 1/60 s of frame time. UpdatePhysics scales it by the actual frame
        /// length.
        /// </summary>
        protected Quaternion Spinrate;
        protected int AwardPoints;
        protected BulletManager.WeaponType WeaponType;
        protected Player.PointType PointType;
        public override bool IsInteractable { get { return false; } }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            // Defaults to a small fixed spin and 0 points. Subclasses overwrite these after
            // calling base.Spawn.
            Spinrate = new Quaternion(0, 0, 1.0f / 60.0f, 0);
            SetParameters(0, BulletManager.WeaponType.CONTACT, Player.PointType.TYPE_PICKUP);
        }

        /// <summary>
        /// Empty override: being killed awards nothing and plays no effect.
        /// </summary>
        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
        }

        protected void InitializeBounds()
        {
            AlphaFactor = 1.0f;
            // The collision sphere is three times the model radius so the pickup is easy to grab.
            // The avoidance radius is twice that size.
            Bounds = new BoundingSphere(model.Bounds.Center, model.Bounds.Radius * 3);
            absBounds.Radius = Bounds.Radius;
            AvoidanceRadius = Bounds.Radius * 2;
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            // Pickups can't take damage..
            return true;
        }

        protected void AddKillPoints(Entity attacker, Vector3 origin, int points, BulletManager.WeaponType type, Player.PointType pointType)
        {
            // Give the player some cash
            if (attacker != null && attacker is Player)
                (attacker as Player).AddPointToScore(origin, points, type, pointType);
        }

        public void SetParameters(int points, BulletManager.WeaponType type, Player.PointType pointType)
        {
            AwardPoints = points;
            WeaponType = type;
            PointType = pointType;
        }

        protected void TouchedPlayer(Player player)
        {
            AddKillPoints(player, AbsBounds.Center, AwardPoints, WeaponType, PointType);
            Particle3D.ParticleManager.AddPickupEffect(AbsBounds.Center, GameUtil.MakeEntityTransform(Origin));
        }

        /// <summary>
        /// Calculates the velocity vector of the Enemy
        /// </summary>
        protected override void UpdateVelocityVector(float frametime)
        {
            if (!CanUpdatePhysics)
                return;

            // Without a live target, velocity eases toward no motion by frametime × 2 per step,
            // about 3% per frame at 60 fps.
            if (TargetEnemy == null || !TargetEnemy.IsInteractable)
            {
                Velocity = Quaternion.Lerp(Velocity, Quaternion.Identity, frametime * 2);
            }
            else
                base.UpdateVelocityVector(frametime);
        }

        public override void UpdatePhysics(float frametime)
        {            
            base.UpdatePhysics(frametime);
            
            // Add a spinrate if no momentum
            Quaternion angle = Quaternion.Lerp(Quaternion.Identity, Spinrate, frametime / (1.0f / 60.0f));
            Orientation = Quaternion.Multiply(Orientation, angle);

            // Check target still in existence
            if (TargetEnemy != null && TargetEnemy.IsInteractable && TargetEnemy is Player)
            {
                Entity hitentity = TargetEnemy.Intersects(AbsBounds.Center, AbsBounds.Radius);

                // Only pickup if we touched the bounding box, and we're close to the ground
                if (OrbitalHeight <= Bounds.Radius && hitentity != null)
                {
                    TouchedPlayer(TargetEnemy as Player);
                    // Deletion is only flagged here. The timer and fade below still run for this
                    // frame.
                    DeleteEntity = true;
                }
            }

            // Decrement time
            Health -= (int)(frametime * 1000);
            
            // When time runs out...
            if (Health <= 0)
            {
                DeleteEntity = true;
                return;
            }

            // start timer
            if (Health <= 10000)
            {
                // sin(4π·Health/1000) has a 500 ms period, so the pickup blinks twice a second.
                // The result is remapped to 0..1 and then to the range from ENTITY_HITFADETIME to
                // 1.
                float invsin = (float)Math.Sin(4 * MathHelper.Pi * Health / 1000.0f);
                AlphaFactor = invsin * 0.5f + 0.5f;

                AlphaFactor = MathHelper.Lerp(ENTITY_HITFADETIME, 1, AlphaFactor);
            }
        }
    }
}
