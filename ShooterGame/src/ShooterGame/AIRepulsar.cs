/*
 * Drives an enemy that turns in place toward its target, charges at it, then pauses before turning
 * again, cycling TURNING, ATTACKING and WAITING in Think. Only the tail part and the shield parts
 * can be hit. Damage gets through only at the tail or from weapon types ordered after
 * ENEMY_PLASMAGUN; any other hit only shows an impact effect. UpdateVelocityVector brakes the
 * velocity to rest outside a charge, while Think sets MoveSpeed, steering and ramming damage and
 * moves one trail emitter per engine part. Draw adds a pulsing lock marker toward the target
 * during a charge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContentAssembly;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Particle3D;

namespace ShooterGame
{
    public class AIRepulsar : AIChase
    {
        private enum MovementState
        {
            TURNING,
            WAITING,
            ATTACKING
        }
        public	const Single REPULSAR_MOVESPEED	        = 2;
	    public	const Single REPULSAR_ACCELERATION	    = 0.5f;
	    /// <summary>
	    /// Equals 5, so outside a charge velocity moves about 8% of the way to rest per frame at a
	    /// frametime of 1/60 (5/60 ≈ 0.083).
	    /// </summary>
	    public	const Single REPULSAR_BRAKES		    = REPULSAR_ACCELERATION * 10;

        /// <summary>
        /// Pairs a trail emitter with the model part it follows, so Think can place the emitter at
        /// that part's transformed centre each frame.
        /// </summary>
        private struct EngineNode
        {
            public Particle3D.ParticleEmitter emitter;
            public InstancedModelPart reference;
        }

        /// <summary>
        /// Set from the part named exactly "tail"; stays null if the model has no such part.
        /// </summary>
        private InstancedModelPart weakPoint;
        private List<InstancedModelPart> shields;
        private MovementState moveState;
        private List<EngineNode> trailEmitter;
        /// <summary>
        /// Seconds left in WAITING before the enemy returns to TURNING.
        /// </summary>
        private Single waitToAttack;

        public AIRepulsar()
        {
            LoadModel("Models/Characters/Repulsar");
            weakPoint   = null;
            shields     = new List<InstancedModelPart>();
            this.trailEmitter = new List<EngineNode>();
            // Parts are checked in order tail, shield, engine, and each part lands in at most one
            // group, so a name containing both "shield" and "engine" counts only as a shield.
            foreach (var meshPart in model.ModelParts)
            {
                if (meshPart.Name == "tail")
                {
                    weakPoint = meshPart;
                    continue;
                }

                if (meshPart.Name.Contains("shield"))
                {
                    shields.Add(meshPart);
                    continue;
                }

                if (meshPart.Name.Contains("engine"))
                {
                    var node            = new EngineNode();
                    node.emitter = new ParticleEmitter(15.0f);
                    node.emitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/RepulsarTrail"));
                    // Trails start off and are switched on only while charging.
                    node.emitter.Enabled = false;
                    node.reference      = meshPart;
                    this.trailEmitter.Add(node);
                }
            }
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            var kmatrix = GameUtil.MakeEntityTransform(Quaternion.Identity, Origin, OrbitalHeight);
            AddMechExplosionEffect(AbsBounds.Center, kmatrix, type);
            // Awards 10 points of the TYPE_ENEMY_HUNTER kind to the attacker before the base kill
            // handling.
            SpawnKillPoints(attacker, Origin, 10, type, Player.PointType.TYPE_ENEMY_HUNTER);
            base.Killed(attacker, type);
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            Health = 10;
            // Think resets AvoidanceRadius to this value every frame, because the ram branch sets
            // it to zero.
            AvoidanceRadius = Bounds.Radius;
            MoveSpeed = 0;
            this.waitToAttack = 0;
            this.moveState = MovementState.TURNING;
            // MoveSpeed starts at zero, so the first charge ramps up from rest.
            VelocityBlendRate = 10.0f;
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            ParticleManager.AddImpactEffect(origin, transform);
            return true;
        }

        public BoundingSphere WeakPointBounds
        {
		    get
		    {
                // Uses the tail part's sphere with a 1.5 argument, moved into world space by the
                // entity transform; no null check is made here on weakPoint.
                var sphere  = weakPoint.GetBoundingSphere(1.5f);
                sphere.Center = Vector3.Transform(sphere.Center, Transform);
			    return sphere;
		    }
	    }

        /// <summary>
        /// Only the tail and shield spheres count for collisions, so a shot that touches neither
        /// passes through the body; returns this on the first hit and null otherwise.
        /// </summary>
        public override Entity Intersects(Vector3 Center, Single Radius)
        {
            if (weakPoint != null)
            {
                if (GameUtil.Intersects(WeakPointBounds, Center, Radius))
                    return this;
            }

            foreach(var part in shields)
            {
                var sphere  = part.GetBoundingSphere();
                sphere.Center = Vector3.Transform(sphere.Center, Transform);
                if (GameUtil.Intersects(sphere, Center, Radius))
                    return this;
            }

            return null;
        }

        public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            // Because the test compares enum values, weapon types declared after ENEMY_PLASMAGUN
            // always damage; earlier types damage only when the attacker's bounds overlap the tail
            // sphere.
            if (type > BulletManager.WeaponType.ENEMY_PLASMAGUN || WeakPointBounds.Intersects(attacker.AbsBounds))
            {
                base.ApplyDamage(attacker, ammount, type);
                return;
            }

            // A blocked hit still shows an impact at the attacker's position but leaves Health
            // unchanged.
            AddImpactEffect(attacker.AbsBounds.Center, Transform);
        }

        /// <summary>
        /// An empty override; within this class TargetOrigin is set only in the TURNING branch of
        /// Think, so it stays fixed for the whole charge.
        /// </summary>
        protected override void SelectTargetOrigin()
        {
            
        }

        protected override void UpdateVelocityVector(float frametime)
        {
            if (moveState != MovementState.ATTACKING)
            {
                // Outside ATTACKING the velocity quaternion is blended toward identity at rate
                // frametime * REPULSAR_BRAKES, bringing the enemy to a stop before it turns.
                Velocity = Quaternion.Lerp(Velocity, Quaternion.Identity, frametime * REPULSAR_BRAKES);
            }
            else
            {
                base.UpdateVelocityVector(frametime);
            }
        }
        private bool IsFacingTarget(Entity target)
        {
            if (target == null || !target.IsInteractable)
                return false;

            // The orientation that would face the target from the current Origin.
            var currRot = GameUtil.GetChaseOrientation(Origin, target.LinearOrigin);
            var diff    = Quaternion.Inverse(Orientation) * currRot;
            // The squared vector part of the relative rotation; for unit quaternions this is
            // sin²(θ/2), where θ is the angle still to turn, so zero means fully facing.
            var dist    = diff.X * diff.X + diff.Y * diff.Y + diff.Z * diff.Z;
            // Facing counts once that value is at or below Entity.ENTITY_HITFADETIME.
            return (dist <= Entity.ENTITY_HITFADETIME);
        }

        private void EnableEngineTrail(Boolean enabled)
        {
            foreach (var node in this.trailEmitter)
            {
                node.emitter.Enabled = enabled;
            }
        }

        public override void Think(float frametime)
        {
            // frametime times REPULSAR_ACCELERATION (0.5), used as the turning blend rate, e.g.
            // 1/60 gives about 0.0083 per frame.
            var half_frametime      = frametime * (REPULSAR_ACCELERATION);
            AvoidanceRadius = Bounds.Radius;

            switch(moveState)
            {
                case MovementState.TURNING:
                {
                    // Turning happens only while physics runs and the target is interactable;
                    // MoveSpeed is zeroed and trails disabled either way.
                    if (CanUpdatePhysics && TargetEnemy.IsInteractable)
                    {
                        // Locks the target position for the coming charge, since
                        // SelectTargetOrigin does nothing in this class.
                        this.TargetOrigin = TargetEnemy.LinearOrigin;
                        var currRot     = GameUtil.GetChaseOrientation(Origin, this.TargetOrigin);
                        Orientation     = Quaternion.Lerp(Orientation, currRot, half_frametime);

                        if (IsFacingTarget(TargetEnemy))
                        {
                            this.moveState  = MovementState.ATTACKING;
                            // The charge starts with the chase velocity at once, because
                            // UpdateVelocityVector applies the base velocity logic only in
                            // ATTACKING.
                            Velocity        = GetChaseVelocity();
                        }
                    }
                    MoveSpeed = 0;
                    EnableEngineTrail(false);
                }
                break;
                case MovementState.WAITING:
                {
                    EnableEngineTrail(false);
                    waitToAttack   -= frametime;
                    MoveSpeed       = 0;

                    // Clamping to zero keeps a large frame from leaving a negative timer behind.
                    if (waitToAttack <= 0)
                    {
                        waitToAttack  = 0;
                        this.moveState  = MovementState.TURNING;
                    }
                }
                break;
                case MovementState.ATTACKING:
                {
                    // A look-ahead distance of frametime * 10000, e.g. about 166.7 at a frametime
                    // of 1/60.
                    var distance = (frametime * 2 * 2 * 2500.0f);
                    var speed  = REPULSAR_MOVESPEED;
                    // Within that distance plus the body radius, the target speed halves from 2 to
                    // 1; MoveSpeed then eases toward it at rate frametime * 0.5.
                    if (TargetReached(distance + Bounds.Radius))
                    {
                        speed  *= 0.5f;
                    }
                    MoveSpeed   = MathHelper.Lerp(MoveSpeed, speed, frametime * REPULSAR_ACCELERATION);

                    EnableEngineTrail(CanUpdatePhysics);

                    if (CanUpdatePhysics)
                    {
                        // On arrival the enemy waits 0.5 seconds if still facing the target and 2
                        // seconds otherwise, then turns again.
                        if (TargetReached(distance))
                        {
                            if (IsFacingTarget(TargetEnemy))
                            {
                                this.waitToAttack   = 0.5f;
                                this.moveState      = MovementState.WAITING;
                            }
                            else
                            {
                                this.waitToAttack   = 2.0f;
                                this.moveState      = MovementState.WAITING;
                            }
                        }
                        else
                        {
                            var currRot     = GameUtil.GetChaseOrientation(Origin, TargetOrigin);
                            // Steers during the charge at 1.6 times the acceleration rate
                            // (frametime * 0.8), so the target origin is tracked while it moves.
                            Orientation     = Quaternion.Lerp(Orientation, currRot, frametime * (REPULSAR_ACCELERATION * 1.6f));

                            // Ramming is active only once MoveSpeed reaches 0.5; AvoidanceRadius
                            // is zeroed so the enemy can touch what it hits.
                            if(MoveSpeed >= 0.5f)
                            {
                                AvoidanceRadius = 0;
                                var target  = BoundingSphereIntersects(AbsBounds.Center, AbsBounds.Radius, this);
                                // The first entity overlapping the body takes 100 contact damage,
                                // except bosses.
                                if (target != null && !target.IsBoss)
                                    target.ApplyDamage(this, 100, BulletManager.WeaponType.CONTACT);
                            }
                        }
                    }
                }
                break;
            }

            // update emitters
            var transform           = this.Transform;
            // Runs in every state, so disabled emitters still follow their engine parts.
            foreach(var node in this.trailEmitter)
            {
                var sphere  = node.reference.GetBoundingSphere();
                var position    = Vector3.Transform(sphere.Center, transform);
                node.emitter.Update(frametime, position, transform);            
            }

            // Base Think runs after the state machine, so it sees this frame's MoveSpeed,
            // Orientation and AvoidanceRadius.
            base.Think(frametime);
        }

        public override void	Draw(InstancedModelBatch instancedModelBatch)
        {
            base.Draw(instancedModelBatch);
        
	        // The lock marker is drawn only during an active charge.
	        if (CanUpdatePhysics && moveState == MovementState.ATTACKING)
	        {
                var posDir          = Vector3.Transform(this.TargetOrigin, Quaternion.Inverse(this.Origin));
                const float turnRate= 1.0f / 60.0f;
                var arclength       = GameUtil.VectorAngle(TargetOrigin, LinearOrigin);
                // Angular velocity whose magnitude is the arc to the target divided by 1/60, i.e.
                // the arc times 60.
                var rotation        = GameUtil.CreateAngularVelocity(posDir, arclength / turnRate);
                rotation            = Origin * rotation;
                var targetOrigin    = GameUtil.GetChaseOrientation(Origin, TargetOrigin);

                var pulsateScale       = (Single)Math.Sin(spawnTime + (this.timeElapsed * MathHelper.TwoPi * 2));
                pulsateScale           = (pulsateScale * 0.5f) + 0.5f;
                // Sine output in [-1, 1] maps to [0, 1] and then to [0.75, 1.0], so the marker
                // pulses between 75% and 100% size.
                pulsateScale           = (pulsateScale * 0.25f) + 0.75f;
                // Scaled by the ratio of this enemy's radius to the lock model's radius, so the
                // marker matches the enemy's size.
                pulsateScale           *= this.Bounds.Radius / Globals.targetLockModel.Bounds.Radius;

                var matrix         = GameUtil.MakeEntityTransform(targetOrigin, rotation, this.OrbitalHeight);
                matrix             = Matrix.CreateScale(pulsateScale) * matrix;

                instancedModelBatch.Draw(Globals.targetLockModel, matrix, 1.0f, Vector3.Zero);
	        }
        }
    }
}
