/*
 * Weaver enemies chase the player through the AIChase base while spinning about their Z axis, and
 * they sidestep any bullet that comes within five body radii. Think runs a two-state machine
 * (attacking or dodging) before handing off to the base Think. UpdatePhysics derives the spin
 * angle from the total elapsed time and spins three times faster while dodging. The dark variant
 * overrides FireWeapon to shoot plasma bullets on a half-second cooldown, and it also drives the
 * model shader's Time parameter from the same clock.
 */
using System;
using Microsoft.Xna.Framework;

namespace ShooterGame
{
    /// <summary>
    /// Simple enemy that just goes towards the player
    /// </summary>
    public class AIWeaver : AIChase
    {
        private enum MovementState
        {
            ATTACKING = 0,
            DODGING = 1,
        };

        /// <summary>
        /// ATTACKING scans for nearby bullets each Think; DODGING only counts down nextDodgeTime
        /// and then reverts.
        /// </summary>
        private MovementState MoveState;

        /// <summary>
        /// Seconds left in the current dodge; set to 1 when a dodge starts and clamped so it never
        /// goes below zero.
        /// </summary>
        protected float nextDodgeTime;

        /// <summary>
        /// Seconds before the next shot; decremented every Think and floored at zero, and only the
        /// dark variant's FireWeapon raises it.
        /// </summary>
        protected float weaponFireTime;

        public override void LoadContent()
        {
            LoadModel(@"Models/Characters/Weaver");
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);

            // These are the attacking values; the dodge branch sets 0 and 2, and the end of a
            // dodge restores exactly these.
            AvoidanceRadius = Bounds.Radius;
            VelocityBlendRate = 5.0f;

            MoveState = MovementState.ATTACKING;
            nextDodgeTime = 0.0f;

            weaponFireTime = 0.0f;
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            // [PoolThread] Must create a new copy.
            Matrix mat = GameUtil.MakeEntityTransform(Quaternion.Identity, Origin, OrbitalHeight);
            // The explosion uses a fresh identity-rotation transform at the enemy's origin and
            // orbital height, placed at the bounds centre.
            AddMechExplosionEffect(AbsBounds.Center, mat, type);

            // Awards 10 points of the hunter type to the attacker before the base handles the
            // death.
            SpawnKillPoints(attacker, Origin, 10, type,
                Player.PointType.TYPE_ENEMY_HUNTER);
            
            base.Killed(attacker, type);
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            Particle3D.ParticleManager.AddImpactEffect(origin, transform);

            return true;
        }

        public override void UpdatePhysics(float frametime)
        {
            // Angle in radians is elapsed time times 2π, which gives one turn per unit of time, or
            // three while dodging; at t = 0.25 that is π/2 when attacking and 3π/2 when dodging.
            float dt = (spawnTime + timeElapsed);

            // Spin if dodging.
            if (MoveState == MovementState.DODGING)
            {
                dt *= 3.0f * MathHelper.TwoPi;
            }
            else
            {
                dt *= MathHelper.TwoPi;
            }

            Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ,
                dt);

            base.UpdatePhysics(frametime);
        }

        protected virtual void FireWeapon()
        {
        }

        public override void Think(float frametime)
        {
            // Counting down in both states lets a shot be ready as soon as a dodge begins.
            weaponFireTime = Math.Max(weaponFireTime - frametime, 0.0f);

            switch (MoveState)
            {
                case MovementState.DODGING:
                    // Clamped to zero so the end-of-dodge test below always fires once the second
                    // has run out.
                    nextDodgeTime = Math.Max(nextDodgeTime - frametime, 0.0f);

                    FireWeapon();

                    // See if we finished dodging.
                    if (nextDodgeTime <= 0.0f)
                    {
                        MoveState = MovementState.ATTACKING;

                        // Restores the attacking avoidance radius and blend rate set in Spawn.
                        AvoidanceRadius = Bounds.Radius;
                        VelocityBlendRate = 5.0f;
                    }
                    break;

                case MovementState.ATTACKING:
                    // See if there are bullets that we need to try
                    // and avoid
                    if (CanUpdatePhysics)
                    {
                        // Bullets are looked for in a sphere five times the enemy's own radius.
                        float rad = Bounds.Radius * 5.0f;

                        Vector3 avoid = Vector3.Zero;

                        Entity closest;

                        closest = BulletManager.BoundingSphereIntersects(AbsBounds.Center, rad, null);

                        if (closest != null)
                        {
                            // Unit direction from the target's origin to this enemy.
                            Vector3 normal = Vector3.Normalize((AbsBounds.Center - TargetOrigin));

                            Vector3 off = AbsBounds.Center - closest.LinearOrigin;
                            // Huge value.
                            float dist = off.LengthSquared();

                            // Find the new point that we need to avoid in
                            // the weaver's local space.
                            avoid = off - normal * (Vector3.Dot(normal, off));
                            avoid *= dist;

                            // When the bullet is almost in line with the target the sideways part
                            // vanishes, so a random direction is used instead.
                            if (avoid.LengthSquared() < 1.0f)
                            {
                                avoid = GameUtil.GetRandomVector(1.0f, 1.0f, 1.0f);
                            }

                            // Rotates the avoid direction into this enemy's local frame, because
                            // only its X and Y are used as the angular velocity direction.
                            avoid = Vector3.Transform(avoid, Quaternion.Inverse(Origin));

                            Velocity += GameUtil.CreateAngularVelocity(avoid.X, avoid.Y,
                                MoveSpeed * 4.0f);

                            MoveState = MovementState.DODGING;

                            // Turning off avoidance and lowering the blend rate lets the dodge
                            // impulse carry the enemy instead of being smoothed away.
                            AvoidanceRadius = 0.0f;
                            VelocityBlendRate = 2.0f;

                            nextDodgeTime = 1.0f;
                        }
                    }

                    break;
            }

            base.Think(frametime);
        }
    }


    /// <summary>
    /// Simple enemy that just goes towards the player
    /// </summary>
    public class AIDarkWeaver : AIWeaver
    {
        public override void LoadContent()
        {
            LoadModel(@"Models/Characters/DarkWeaver");
        }

        /// <summary>
        /// Fires only when physics can update, the cooldown has run out and the bullet manager
        /// allows another AI bullet.
        /// </summary>
        protected override void FireWeapon()
        {
            if (!CanUpdatePhysics)
                return;

            if (weaponFireTime <= 0.0f && BulletManager.CanAIAllocBullet)
            {
                BulletManager.Projectile blt = BulletManager.AllocBullet();
                // The bullet starts at the enemy's origin and takes its current spinning
                // orientation, so successive shots fan out around it.
                blt.Spawn(Origin);
                blt.Orientation = Orientation;
                blt.Health = 5000;
                blt.Owner = this;
                blt.Type = BulletManager.WeaponType.ENEMY_PLASMAGUN;
                blt.Spinrate = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.25f);
                blt.Team = Team;

                // Bounds are refreshed after every property is set and before the velocity is
                // applied.
                blt.UpdateBounds();

                // The local +Y axis is the firing direction.
                Vector3 fwd = Vector3.Transform(Vector3.UnitY, blt.Orientation);
                blt.Velocity = GameUtil.CreateAngularVelocity(fwd.X, fwd.Y, 0.25f);

                // A half-second cooldown caps the rate at two shots per second, even though
                // FireWeapon is called both here and during dodges.
                weaponFireTime = 0.50f;
            }
        }

        public override void Think(float frametime)
        {
            // Uses the same spawnTime + timeElapsed clock that drives the spin.
            Model.SetEffectParameter("Time", spawnTime + timeElapsed);

            FireWeapon();

            base.Think(frametime);
        }
    }
}
