/*
 * Moves one asteroid rock over a sphere of orbits and handles its collision, damage and death
 * effects. A rock either drifts on its own, spinning and steering away from other entities, or
 * acts as a part of a parent cluster, copying the parent's position and drop state each physics
 * step. Spawn picks a random scale, spin and velocity, and UpdateLocalBounds turns that scale into
 * a collision sphere. Think counts down the two timers that UpdatePhysics and Push check.
 */
using System;
using Microsoft.Xna.Framework;

namespace ShooterGame
{
    public class Asteroid : InstancedEntity
    {
        public Quaternion Spinrate;///< The rate an instance applies a delta rotation to its Orientation
        public const float ASTEROID_MOVESPEED = 0.375f;
        public const float ASTEROID_SPINRATE = MathHelper.TwoPi;

        /// <summary>
        /// Random scale from Spawn. It is applied before the placement matrix in Transform, so it
        /// scales the model in its own space.
        /// </summary>
        public Matrix VarianceTransform;
        public override Matrix Transform
        {
            get
            {
                Matrix translation = GameUtil.MakeEntityTransform(Orientation, Origin, OrbitalHeight);
                return VarianceTransform * translation;
            }
        }

        /// <summary>
        /// The collision sphere is built from the model box after scaling and then shrunk to three
        /// quarters of its radius, so the rock's corners can overlap other objects before a hit
        /// counts. For example, a box whose sphere has radius 40 gives Bounds.Radius 30. Nothing
        /// happens while Model is null.
        /// </summary>
        public void UpdateLocalBounds()
        {
            if (Model != null)
            {
                BoundingBox bounds = Model.GetBoundingBox();

                Vector3 maxBounds = bounds.Max;
                Vector3 minBounds = bounds.Min;

                minBounds = Vector3.Transform(minBounds, VarianceTransform);
                maxBounds = Vector3.Transform(maxBounds, VarianceTransform);
                bounds.Max = maxBounds;
                bounds.Min = minBounds;

                BoundingSphere bSphere = BoundingSphere.CreateFromBoundingBox(bounds);
                bSphere.Radius = bSphere.Radius * (3.0f / 4.0f);
                Bounds = bSphere;

            }
        }

        public override void LoadContent()
        {
            LoadModel("Models/Rocks/SmallBoulder");
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);

            // The scale changes per spawn, so the bounds must be rebuilt from it right away.
            VarianceTransform = GameUtil.GetRandomScaleTransform(1, 2.5f);
            UpdateLocalBounds();

            pushTimer = 0;
            checkAvoidanceTimer = 0;

            Spinrate = GameUtil.GetRandomVelocity(ASTEROID_SPINRATE);
            Velocity = GameUtil.GetRandomVelocity(ASTEROID_MOVESPEED);

            // Two hits destroy a loose rock. A cluster sets its own parts to 5 after calling
            // Spawn.
            Health = 2;
        }

        /// <summary>
        /// Destroy instance, spawn explosion effect, grant points, increment score.
        /// </summary>
        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            // Identity orientation, so the effect sits at the rock's place without the rock's
            // spin.
            Matrix effectTransform = GameUtil.MakeEntityTransform(Quaternion.Identity, Origin, OrbitalHeight);
            AddExplosionEffect(AbsBounds.Center, effectTransform, type);

            // Bomb kills skip the rock's own sound and debris.
            if (type != BulletManager.WeaponType.BOMB)
            {
                AudioManager.PlayCue("SmallRockExplosion", false);
                Particle3D.ParticleManager.AddDebrisEffect(AbsBounds.Center, effectTransform);
            }

            SpawnKillPoints(attacker, Origin, 10, type, Player.PointType.TYPE_ASTEROID);
            Program.game.GameSave.GameData.asteroidsKilled += 1;

            base.Killed(attacker, type);            
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            // A parent gets the first chance to draw the effect. When the parent is an
            // AsteroidCluster, its AddImpactEffect always returns true, so a part never adds its
            // own debris. base.Transform is used, which leaves out VarianceTransform.
            if (Parent == null || Parent.AddImpactEffect(origin, base.Transform) == false)
                Particle3D.ParticleManager.AddDebrisEffect(origin, base.Transform);
            return true;
        }

        public void ApplyAvoidanceForces(Quaternion forces)
        {
            // Position on the sphere is a rotation, so the steering rotation is composed onto it.
            // Spin is then capped at Pi.
            Origin = Origin * forces;
            Spinrate = GameUtil.LimitVelocity(Spinrate * forces, MathHelper.Pi);
        }

        float pushTimer;
        public override void Push(Quaternion forces)
        {
            // The impact effect plays at most once per second, because pushTimer is set to 1 and
            // Think lowers it. Pushes that come in between still move the rock.
            if (pushTimer <= 0)
            {
                AddImpactEffect(LinearOrigin, Transform);
                pushTimer = 1;
            }

            ApplyAvoidanceForces(forces);
        }

        public override void UpdatePhysics(float frametime)
        {
            if (DeleteEntity == true)
                return;

            // A part of a cluster mirrors its parent and returns early. It skips spin, avoidance
            // and base physics.
            if (Parent != null)
            {
                Origin = Parent.Origin;
                Velocity = Parent.Velocity;
                Orientation = Parent.Orientation;
                WaitToDropTime = Parent.WaitToDropTime;
                OrbitalHeight = Parent.OrbitalHeight;
                UpdateBounds();
                return;
            }
            else
            {
                // Spinrate is the rotation per 60 Hz frame. At frametime 1/60 the lerp factor is
                // 1, so the whole Spinrate is applied; at 1/120 the factor is 0.5, so half is
                // applied.
                Quaternion rotation = Quaternion.Lerp(Quaternion.Identity, Spinrate, frametime / (1.0f / 60.0f));
                Orientation = Quaternion.Multiply(Orientation, rotation);
            }

            if (IsInteractable == true && checkAvoidanceTimer <= 0)
            {
                Quaternion avoidanceQuaternion = Quaternion.Identity;
                if (GameUtil.GetSteeringAngle(null, this, Bounds.Radius, 0.001f, ref avoidanceQuaternion) == true)
                {
                    ApplyAvoidanceForces(avoidanceQuaternion);
                }


                // Avoidance is rechecked every 0.25 s when there is no job queue, and every
                // ENTITY_HITFADETIME otherwise.
                checkAvoidanceTimer = Threading.JobQueue.Instance == null ? 0.25f : ENTITY_HITFADETIME;
            }

            base.UpdatePhysics(frametime);
        }

        float checkAvoidanceTimer;
        public override void Think(float frametime)
        {
            // Both timers are clamped at zero, so a timer that has run out stays ready.
            checkAvoidanceTimer = Math.Max(0, checkAvoidanceTimer - frametime);
            pushTimer = Math.Max(0, pushTimer - frametime);
            base.Think(frametime);
        }
    }
}
