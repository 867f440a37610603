/*
 * An enemy that idles for five seconds after spawning, then flies straight along its facing. It
 * empties AIChase's SelectTargetOrigin and UpdateVelocityVector, so no chase steering runs;
 * instead Think sets MoveSpeed and Velocity through a two-state machine. Trail emitters are tied
 * to model parts and follow the entity. Draw adds a pulsing path ring at the spawn origin and a
 * spinner model that grows opaque as OrbitalHeight falls toward zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ContentAssembly;
using Particle3D;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ShooterGame
{
    public class AILancer : AIChase
    {
        /// <summary>
        /// The acceleration is a per-second lerp fraction. At 1/60 s, 0.5 moves MoveSpeed about
        /// 0.8% of the way to 3 each frame, so the first frame from 0 gives 0.025.
        /// </summary>
        public const float LANCER_MOVESPEED = 3.0f;
        public const float LANCER_ACCELERATION = 0.5f;

        struct EngineNode
        {
            public ParticleEmitter emitter;
            public InstancedModelPart reference;
        }

        enum MovementState { WAITING, ATTACKING }

        InstancedModel spinner;
        List<EngineNode> trailEmitter;
        MovementState moveState;

        /// <summary>
        /// Captured at Spawn, and Draw places the path ring from it, so the ring stays at the spawn
        /// point.
        /// </summary>
        Quaternion pathOrigin;
        float waitToAttack;

        public AILancer() 
        {
            LoadModel("Models/Characters/Rocket_Body");
            spinner = ThreadSafeContentManager.LoadContent<InstancedModel>("Models/Characters/Rocket_Spinner");
            spinner.Initialize(Globals.GraphicDevice);

            trailEmitter = new List<EngineNode>();
            pathOrigin = Quaternion.Identity;
            
            ParticleSystem trail_repulsar = ParticleManager.GetParticleSystem("Particles/RepulsarTrail");

            // trail emitter follows enemy around
            EngineNode node;
            // One emitter per model part whose name contains "engine". Each node is a struct
            // copied into the list, so reusing the local is harmless.
            foreach (InstancedModelPart p in model.ModelParts)
            {
                if (p.Name.Contains("engine"))
                {
                    node.emitter = new ParticleEmitter(25, Vector3.Zero);
                    node.emitter.AddParticleSystem(trail_repulsar);
                    node.emitter.Enabled = false;
                    node.reference = p;

                    trailEmitter.Add(node);
                }
            }

            // Without engine parts, a single emitter is attached to the spinner's first part, so
            // Think always has at least one emitter to place.
            if (trailEmitter.Count == 0)
            {
                node.emitter = new ParticleEmitter(25, Vector3.Zero);
                node.emitter.AddParticleSystem(trail_repulsar);
                node.emitter.Enabled = false;
                node.reference = spinner.ModelParts[0];
                trailEmitter.Add(node);
            }
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            Matrix transform = GameUtil.MakeEntityTransform(Quaternion.Identity, Origin, OrbitalHeight);

            AddMechExplosionEffect(this.AbsBounds.Center, transform, type);
            // Awards 10 points as a hunter kill before AIChase counts the kill and runs base
            // handling.
            SpawnKillPoints(attacker, Origin, 10, type, Player.PointType.TYPE_ENEMY_HUNTER);

            base.Killed(attacker, type);
        }

        public override void Spawn(Quaternion origin) 
        {
            base.Spawn(origin);

            // Speed starts at 0 and chase steering is emptied below, so TargetOrigin here only
            // sets the initial facing through GetChaseOrientation.
            AvoidanceRadius = 0;
            MoveSpeed = 0;
            TargetOrigin = GameUtil.GetLinearOrigin(GameUtil.GetRandomSpawnPoint());
            TargetEnemy = null;
            Orientation = GameUtil.GetChaseOrientation(Origin, TargetOrigin);

            pathOrigin = Origin;
            moveState = MovementState.WAITING;
            waitToAttack = 5.0f;
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            ParticleManager.AddImpactEffect(origin, transform);
            return true;
        }

        protected override void SelectTargetOrigin()
        {
        }

        protected override void UpdateVelocityVector(float frametime)
        {
        }

        void EnableEngineTrail(bool enabled)
        {
            foreach (EngineNode node in trailEmitter)
                node.emitter.Enabled = enabled;
        }

        public override void Think(float frametime) 
        {
            if (CanUpdatePhysics)
                PushObstacles(AbsBounds.Radius);

            switch (moveState)
            {
                case MovementState.WAITING:
                    EnableEngineTrail(false);

                    waitToAttack -= frametime;
                    MoveSpeed = 0;

                    // The state switches on the frame the counter runs out; the charge starts on
                    // the next Think.
                    if (waitToAttack <= 0)
                    {
                        waitToAttack = 0;
                        moveState = MovementState.ATTACKING;
                    }
                    break;

                case MovementState.ATTACKING:
                    // Heading is the local Y axis rotated by Orientation, so the lancer flies
                    // where it faces. Trails run only while physics updates.
                    MoveSpeed = MathHelper.Lerp(MoveSpeed, AILancer.LANCER_MOVESPEED, frametime * AILancer.LANCER_ACCELERATION);
                    Vector3 vorientation = Vector3.Transform(Vector3.UnitY, Orientation);
                    Velocity = GameUtil.CreateAngularVelocity(vorientation.X, vorientation.Y, MoveSpeed);
                    EnableEngineTrail(CanUpdatePhysics);
                    break;
            }

            // update emitters..
            Matrix xform = this.Transform;
            foreach (EngineNode node in trailEmitter)
            {
                // generate emitter position ..
                Vector3 emitterPosition = node.reference.GetBoundingSphere().Center + xform.Translation;
                node.emitter.Update(frametime, emitterPosition, xform);
            }

            base.Think(frametime);
        }

        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            float elapsed_t = (this.spawnTime + this.timeElapsed) * MathHelper.TwoPi;

            if (CanUpdatePhysics)
            {
                float scale;
                if (moveState == MovementState.WAITING)
                    scale = ((float)Math.Sin(elapsed_t * MathHelper.TwoPi * 0.5f)) * 0.25f + 0.75f;
                else
                    scale = 1.0f;

                Matrix matOr = Matrix.CreateFromQuaternion(pathOrigin * Orientation);

                // Drawn before the visibility test, so the ring shows even when the body is off
                // screen.
                instancedModelBatch.Draw(Globals.pathRingModel, matOr, scale, Vector3.Zero);
            }

            if (!GameUtil.IsVisible(AbsBounds, Globals.Camera))
                return;

            base.Draw(instancedModelBatch);

            // draw spinner
            float opacity = 1.0f - (this.OrbitalHeight / ENTITY_SPAWNHEIGHT);
            opacity *= AlphaFactor;

            if (opacity > 0)
            {
                float elapsed_r = elapsed_t * -1.0f;
                // Turns the spinner by the negated time angle about its up axis, on top of the
                // body's Orientation.
                Quaternion qrotation = Orientation * Quaternion.CreateFromAxisAngle(Vector3.UnitY, elapsed_r);
                Matrix matrix = GameUtil.MakeEntityTransform(qrotation, Origin, OrbitalHeight);
                instancedModelBatch.Draw(spinner, matrix, opacity, Vector3.Zero);
            }
        }
    }
}
