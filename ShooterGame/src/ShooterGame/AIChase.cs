/*
 * Moves an enemy toward a target point by blending an angular velocity. Each Think calls
 * UpdateVelocityVector. That call refreshes TargetOrigin through SelectTargetOrigin, turns the
 * point into a chase velocity, optionally applies avoidance and eases Velocity toward the result.
 * Think then counts TargetTime down before base.Think. Spawn resets speed, blend rate and target
 * so the enemy chases the local player. Subclasses override the virtual steps.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ShooterGame
{
    public class AIChase : InstancedEntity
    {
        // AI target properties
        protected Vector3 TargetOrigin;
        protected Entity TargetEnemy;
        /// <summary>
        /// Negative, as Spawn sets it, disables the timeout. A positive value counts down to 0 in
        /// Think, and exactly 0 makes TargetReached report true.
        /// </summary>
        protected float TargetTime;

        // AI movement properties
        protected float MoveSpeed { get; set; }
        /// <summary>
        /// Per-second rate: multiplied by frametime it gives the lerp fraction, so 10 at a 0.016 s
        /// frame blends 16% of the way toward the new velocity.
        /// </summary>
        protected float VelocityBlendRate { get; set; }

        // moderate knee jerk reaction to other ships
        protected float AvoidanceRadius { get; set; }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);

            MoveSpeed = 0.5f;
            AvoidanceRadius = 0.0f;
            VelocityBlendRate = 10.0f;

            TargetOrigin = Vector3.Zero;
            TargetEnemy = Program.game.LocalPlayer;
            TargetTime = -1;
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            Program.game.GameSave.GameData.enemiesKilled += 1;
            base.Killed(attacker, type);
        }

        /// <summary>
        /// True when the timeout has run out, when no target point is set (Vector3.Zero), or when
        /// the entity is within tolerance. For example, tolerance 2 and distance 1.5 compare 2.25
        /// &lt;= 4.
        /// </summary>
        protected bool TargetReached(float tolerance)
        {
            if (TargetTime == 0)
                return true;

            float dist_squared = Vector3.DistanceSquared(TargetOrigin, LinearOrigin);
            if (TargetOrigin == Vector3.Zero ||
                dist_squared <= tolerance * tolerance)
            {
                return true;
            }

            return false;
        }

        public virtual void SetTarget(Entity target)
        {
            TargetEnemy = target;
            SelectTargetOrigin();
        }

        protected virtual void SelectTargetOrigin()
        {
            if (TargetEnemy != null && TargetEnemy.IsInteractable)
            {
                TargetOrigin = TargetEnemy.LinearOrigin;
                return;
            }

            // With no interactable target entity, a new random point is drawn only once the
            // current one counts as reached. With AvoidanceRadius 0 that means exact arrival, an
            // unset point or an expired timer.
            if (TargetReached(AvoidanceRadius))
            {
                // pick a random angle around the up axis
                float RandomAngleXZ = ((float)GameUtil.RANDOM.NextDouble()) * 2 * (float) Math.PI;

                // make random guess about new target origin
                TargetOrigin = GameUtil.GetLinearOrigin(Quaternion.CreateFromAxisAngle(Vector3.UnitY, RandomAngleXZ));
                if (TargetTime >= 0)
                    TargetTime = 10;
            }
        }

        protected virtual Quaternion GetChaseVelocity()
        {
            // Expresses the target in the entity's own frame, so its X and Y give the turn
            // direction.
            Vector3 localTargetOrigin = Vector3.Transform(TargetOrigin, Quaternion.Inverse(Origin));
            return GameUtil.CreateAngularVelocity(localTargetOrigin.X, localTargetOrigin.Y, MoveSpeed);
        }

        public virtual void ApplyAvoidanceForces(Quaternion forces)
        {
            // Rotates the position itself, not the velocity.
            Origin = Origin * forces;
        }

        protected virtual void UpdateVelocityVector(float frametime)
        {
            if (!this.CanUpdatePhysics)
                return;

            // Velocity is left unchanged for an empty frame or a zero speed.
            if (frametime <= 0 || MoveSpeed == 0)
                return;

            // maintain TargetOrigin so we know when we have reached it.
            SelectTargetOrigin();

            Quaternion nextVelocity = GetChaseVelocity();

            // apply steering forces final
            if (AvoidanceRadius > 0)
            {
                Quaternion steerforce = Quaternion.Identity;
                if (GameUtil.GetSteeringAngle(null, this, AvoidanceRadius, MoveSpeed, ref steerforce))
                    ApplyAvoidanceForces(steerforce);
            }

            // A long frame (0.2 s x 10 = 2) is clamped to 1 and replaces the velocity outright,
            // while a tiny one still moves it slightly.
            float blendFactor = MathHelper.Clamp(frametime * VelocityBlendRate, 0.0001f, 1.0f);
            Velocity = Quaternion.Lerp(Velocity, nextVelocity, blendFactor);
            Velocity = GameUtil.NormalizeVelocity(Velocity, MoveSpeed);
        }

        public override void Think(float frametime)
        {
            UpdateVelocityVector(frametime);

            if (TargetTime > 0)
                TargetTime = MathHelper.Max(TargetTime - frametime, 0);

            base.Think(frametime);
        }
    }
}
