/*
 * Drives a boss enemy through a timer-based state machine. Think counts WaitState down and,
 * whenever it reaches zero, advances CurrentAIState from Wander to either a bullet volley or a
 * three-stage beam attack (begin, charge, fire). FireWeapon and FireBeam run the active attack and
 * return to Wander with a 3-second pause. Real damage is accepted only during the beam stages, and
 * reinforcements are called every 5 seconds of physics time. LoadContent creates the beam emitter
 * and model that Think and Draw use, and Spawn resets all AI state.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Content;
using ContentAssembly;
using Particle3D;
using RoQLib;

namespace ShooterGame
{
    public class AIHeavyWeapon : AIBoss
    {
        /// <summary>
        /// Used for the HUD fraction, the starting health, the bullet timing in FireWeapon and the
        /// SpawnGroup call.
        /// </summary>
        const int MAX_HEALTH = 400;

        enum AIState { Wander, ShootingBeamBegin, ShootingBeamCharging, ShootingBeamAttack, ShootingBullets };
        AIState CurrentAIState;

        float WeaponTimer;
        float TriggerTimer;
        float WaitState;
        float EntitySpawnTimer;

        bool CanDamage;
        int ShootCount;

        /// <summary>
        /// Sign of the beam's sweep, either 1 or -1; it flips each time a beam starts.
        /// </summary>
        int BeamDirection;

        protected InstancedModel beamModel = null;

        PlanetSurfaceParticleEmitter beamEmitter;

        public AIHeavyWeapon()
            : base()
        {
        }

        /// <summary>
        /// Health drops only while CanDamage is set and either the attacker overlaps the weak point
        /// or the weapon type is CONTACT or above. Every other hit only produces an impact effect,
        /// placed at LinearOrigin when there is no attacker.
        /// </summary>
        public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            if (CanDamage)
            {
                if (WeakPointBounds.Intersects(attacker.AbsBounds) || type >= BulletManager.WeaponType.CONTACT)
                {
                    base.ApplyDamage(attacker, ammount, type);
                    return;
                }
            }

            AddImpactEffect(attacker != null ? attacker.AbsBounds.Center : LinearOrigin, Transform);
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            // The parent entity gets the first chance to show the effect; the global particle
            // manager is used when there is no parent or the parent declines.
            if (Parent == null || !Parent.AddImpactEffect(origin, Transform))
            {
                ParticleManager.AddImpactEffect(origin, Transform);
            }

            return true;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            LoadModel("Models/Characters/HeavyWeapon");

            // The beam model is optional: if loading fails it stays null, and Think and Draw skip
            // it.
            try
            {
                beamModel = ThreadSafeContentManager.LoadContent<InstancedModel>("Models/Projectiles/BombRing");
                beamModel.Initialize(Globals.GraphicDevice);
            }
            catch (Exception)
            {
                beamModel = null;
            }

            beamEmitter = new PlanetSurfaceParticleEmitter(10.0f);
            beamEmitter.Direction = PlanetSurfaceParticleEmitter.Orientation.RIGHT;
            beamEmitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/BombFlare"));
            beamEmitter.AddParticleSystem(ParticleManager.GetParticleSystem("Particles/Distortion"));
            // Kept disabled here; Think enables it each frame only while the beam is firing.
            beamEmitter.Enabled = false;
            beamEmitter.Time = 0.5f;

            Bounds = Model.GetModelBounds();
            ConfigureModelParts("core", "Particles/RepulsarTrail");

            {
                ParticleSystem ps = ParticleManager.GetParticleSystem("Particles/ChargeBeam");
                ModelMeshNode node = new ModelMeshNode();
                // Charging emitter on the weak point. Its velocity is 400 × -0.95 = -380, opposite
                // in sign to the start offset. It is added to trailEmitter disabled.
                node.emitter = new SphereParticleEmitter(10.0f);
                (node.emitter as SphereParticleEmitter).Uniform = false;
                (node.emitter as SphereParticleEmitter).StartOffset = 400.0f;
                (node.emitter as SphereParticleEmitter).Velocity = (node.emitter as SphereParticleEmitter).StartOffset * -0.95f;
                node.emitter.AddParticleSystem(ps);
                node.emitter.Enabled = false;
                node.reference = WeakPoint;
                trailEmitter.Add(node);
            }
        }

        public override void PrepareToDrop()
        {
            PrepareToDrop(ENTITY_SPAWNHEIGHT, 8.0f, 0.5f);
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);

            ConfigureToWander();

            WeakPointScale = 2.0f;
            VelocityBlendRate = 2.0f;
            Health = MAX_HEALTH;
            WeaponTimer = TriggerTimer = 0.0f;
            // The first state decision and the first reinforcement call both happen 1 second after
            // spawning.
            WaitState = EntitySpawnTimer = 1.0f;
            CurrentAIState = AIState.Wander;
            CanDamage = false;
            ShootCount = 0;
            BeamDirection = 1;

            ShowWarning();
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            base.Killed(attacker, type);

            AudioManager.StopCue("Laser_Start");
            AudioManager.StopCue("Laser_Loop");
            AudioManager.StopCue("Laser_End");
        }

        public override void UpdatePhysics(float frametime)
        {
            if (CanUpdatePhysics)
            {
                PushObstacles(Bounds.Radius);
            }

            base.UpdatePhysics(frametime);
        }

        protected override void UpdateHud()
        {
            HUD hud = Program.game.Hud;
            hud.SetBossHP((float)Health / (float)MAX_HEALTH);
        }

        protected override void UpdateVelocityVector(float frametime)
        {
            if (CurrentAIState != AIState.Wander)
            {
                // Outside Wander the velocity eases toward identity, so the boss drifts to a stop
                // while attacking.
                Velocity = Quaternion.Lerp(Velocity, Quaternion.Identity, frametime * 0.75f);
            }
            else
            {
                base.UpdateVelocityVector(frametime);
            }
        }

        public override void Think(float frametime)
        {
            base.Think(frametime);

            if (Velocity != Quaternion.Identity && MoveSpeed > 0.0001f)
            {
                // Outside the attack states the model faces its direction of travel; it keeps its
                // last facing once velocity reaches identity.
                Orientation = GameUtil.GetLocalOrientation(Vector3.Transform(-Vector3.UnitZ, Velocity));
            }
            Model.SetEffectParameter("Time", spawnTime + timeElapsed);
            if (beamModel != null)
                beamModel.SetEffectParameter("Time", spawnTime + timeElapsed);

            // Timers count down only while physics may update. Otherwise WaitState stays put and
            // the state machine cannot advance.
            if (CanUpdatePhysics)
            {
                WaitState = Math.Max(0.0f, WaitState - frametime);
                EntitySpawnTimer = Math.Max(0.0f, EntitySpawnTimer - frametime);

                if (EntitySpawnTimer <= 0.0f)
                {
                    EntitySpawnTimer = 5.0f;
                    CallReenforcements(typeof(Asteroid), "Random", 20);
                    SpawnGroup(MAX_HEALTH, 1, false);
                }
            }

            // Speed eases toward 0.25 while wandering and toward 0 in every attack state.
            MoveSpeed = MathHelper.Lerp(MoveSpeed, CurrentAIState == AIState.Wander ? 0.25f : 0.0f, frametime * 0.75f);

            // CanDamage is recomputed from the state every frame, so the assignment in the
            // ShootingBeamBegin case below only lasts until the next frame.
            CanDamage = (CurrentAIState == AIState.ShootingBeamBegin || CurrentAIState == AIState.ShootingBeamCharging);
            CanDamage = CanDamage || CurrentAIState == AIState.ShootingBeamAttack;
            EnableEngineTrail(CurrentAIState == AIState.ShootingBeamBegin || CurrentAIState == AIState.ShootingBeamCharging);

            beamEmitter.Enabled = (CurrentAIState == AIState.ShootingBeamAttack);
            beamEmitter.Update(frametime, Vector3.Zero, Transform);

            if (WaitState <= 0.0f)
            {
                switch (CurrentAIState)
                {
                    case AIState.Wander:
                        // Wander visits 1, 2 and 3 start bullet volleys; visit 4 starts a beam and
                        // resets the count, so three volleys come before each beam. Spawn sets
                        // BeamDirection to 1, so the first beam sweeps with -1.
                        if (++ShootCount > 3)
                        {
                            CurrentAIState = AIState.ShootingBeamBegin;
                            ShootCount = 0;
                            BeamDirection = (BeamDirection < 1 ? 1 : -1);
                        }
                        else
                        {
                            CurrentAIState = AIState.ShootingBullets;
                            // WaitState is still 0 here, so FireWeapon runs from the next frame
                            // for up to 4 seconds.
                            TriggerTimer = 4.0f;
                        }
                        break;
                    case AIState.ShootingBeamBegin:
                        CurrentAIState = AIState.ShootingBeamCharging;
                        // The wait lasts for the value StartAnim returns for PrepareToAttack.
                        WaitState = Model.StartAnim("PrepareToAttack");
                        CanDamage = true;
                        break;
                    case AIState.ShootingBeamCharging:
                        // The first visit starts Charging and waits 3 seconds. If that animation
                        // has not finished when the wait ends, it is started again along with
                        // Laser_Start.
                        if (Model.CurrentAnim == "Charging" && Model.AnimComplete)
                        {
                            CurrentAIState = AIState.ShootingBeamAttack;
                            Model.StartAnim("IdleAttack");
                            AudioManager.PlayCue("Laser_Loop");
                            WeaponTimer = 4.0f;
                        }
                        else
                        {
                            AudioManager.PlayCue("Laser_Start");
                            Model.StartAnim("Charging");
                            WaitState = 3.0f;
                        }
                        break;
                    case AIState.ShootingBeamAttack:
                        FireBeam(frametime);
                        break;
                    case AIState.ShootingBullets:
                        FireWeapon(frametime);
                        break;
                }
            }
        }

        void FireBeam(float frametime)
        {
            BoundingSphere sphere = new BoundingSphere();

            if (CanUpdatePhysics == false)
            {
                return;
            }

            // Sweep speed in radians per second grows with the wave up to π. Wave 5 gives π/4 +
            // 0.5 ≈ 1.29; the cap is reached from wave 24.
            float lerpSpeed = Math.Min((float)Math.PI, ((float)Math.PI / 4.0f) + GameSpawn.CurrentWave / 10.0f);
            float lerpAngle = frametime * lerpSpeed * BeamDirection;

            Orientation = Orientation * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, lerpAngle);
            Velocity = Quaternion.Identity;

            WeaponTimer = Math.Max(0.0f, WeaponTimer - frametime);
            // After 4 seconds the beam ends. The damage checks below still run in this final
            // frame.
            if (WeaponTimer <= 0.0f)
            {
                AudioManager.StopCue("Laser_Loop");
                AudioManager.PlayCue("Laser_End");
                Model.StartAnim("Idle");
                CurrentAIState = AIState.Wander;
                WaitState = 3.0f;
            }

            // The beam is the plane through the world origin with normal Transform.Right. A target
            // is hit when a sphere at its centre, three times its bounds radius, straddles that
            // plane.
            Plane p = new Plane(Transform.Right, 0.0f);

            // Deal with player
            {
                Player p1 = Program.game.LocalPlayer;

                if (p1.IsInteractable && p1.CanDamage)
                {
                    sphere.Center = p1.AbsBounds.Center;
                    sphere.Radius = p1.AbsBounds.Radius * 3;

                    // Damage all entities that intersects with laser beam
                    if (p.Intersects(sphere) == PlaneIntersectionType.Intersecting)
                    {
                        // 100 CONTACT damage is applied in every frame the player's sphere
                        // straddles the plane.
                        p1.ApplyDamage(this, 100, BulletManager.WeaponType.CONTACT);
                    }
                }
            }

            // Iterating from the end means an entity removed at the current index during
            // ApplyDamage does not shift the entries still to be visited.
            for (int i = Program.game.SpawnedEntities.Count - 1; i >= 0; --i)
            {
                Entity e = Program.game.SpawnedEntities[i];

                // The boss itself, other bosses, non-interactable entities, SuperBombs and pickups
                // are never hit.
                if (e == this || e.IsBoss == true || e.IsInteractable == false || e is SuperBomb || e is AIPickup)
                {
                    continue;
                }

                // Damage all entities that intersects with laser beam
                sphere.Center = e.AbsBounds.Center;
                sphere.Radius = e.AbsBounds.Radius * 3;
                if ((p.Intersects(sphere) == PlaneIntersectionType.Intersecting))
                {
                    e.ApplyDamage(this, 100, BulletManager.WeaponType.CONTACT);
                }
            }

            foreach (Entity p0 in BulletManager.SpawnedBullets)
            {
                // Any bullet not on the enemy team that touches the beam is marked for deletion.
                if (p0.Team != EntityTeam.TEAM_ENEMY)
                {
                    sphere.Center = p0.AbsBounds.Center;
                    sphere.Radius = p0.AbsBounds.Radius * 3;

                    // Damage all entities that intersects with laser beam
                    if (p.Intersects(sphere) == PlaneIntersectionType.Intersecting)
                    {
                        p0.DeleteEntity = true;
                    }
                }
            }
        }

        void FireWeapon(float frametime)
        {
            WeaponTimer = Math.Max(0.0f, WeaponTimer - frametime);
            TriggerTimer = Math.Max(0.0f, TriggerTimer - frametime);

            if (CanUpdatePhysics == false || WeaponTimer > 0.0f)
            {
                return;
            }

            // The volley ends once TriggerTimer runs out, but this call still fires one more shot.
            if (TriggerTimer <= 0.0f)
            {
                CurrentAIState = AIState.Wander;
                WaitState = 3.0f;
            }

            // percent is the wave plus 1, never below 1; it scales the bullet angle and the reload
            // fraction.
            float percent = Math.Max(0, GameSpawn.CurrentWave) + 1;
            int count = 1;
            count = Math.Min(count, 100);

            // Only timeElapsed is scaled by a quarter turn; spawnTime is added unscaled.
            float offsetTime = spawnTime + timeElapsed * MathHelper.TwoPi * 0.25f;

            for (int i = 0; i < count; ++i)
            {
                // With count fixed at 1, i is always 0, so radian is 0 and the direction depends
                // only on offsetTime.
                float radian = ((float)i / (float)count) * (MathHelper.Pi * percent);
                // The names are swapped: sine holds the cosine and cosine holds the sine.
                float sine = (float)Math.Cos(radian + offsetTime);
                float cosine = (float)Math.Sin(radian + offsetTime);
                // Bounds radius 100 gives 100 / 2500 × 60 = 2.4. This speed is used only for the
                // spawn quaternion; the bullet's Velocity is set to 0.25 below.
                float speed = Bounds.Radius / 2500.0f / (1.0f / 60.0f);

                Quaternion q = Origin * GameUtil.CreateAngularVelocity(sine, cosine, speed);
                BulletManager.Projectile bullet = BulletManager.AllocBullet();

                bullet.Spawn(q);
                bullet.Orientation = GameUtil.GetLocalOrientation(sine, cosine);

                bullet.Health = 5000;
                bullet.Owner = this;
                bullet.Type = BulletManager.WeaponType.ENEMY_PLASMAGUN;
                bullet.Spinrate = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.25f);
                bullet.Team = Team;

                bullet.UpdateBounds();

                bullet.Velocity = GameUtil.CreateAngularVelocity(sine, cosine, 0.25f);
            }

            // Reload time runs from ENTITY_HITFADETIME up to 0.5 as Health / (400 × percent)
            // rises. At wave 0 with full health the fraction is 1, giving 0.5 s. At wave 3 with
            // full health the fraction is 0.25.
            WeaponTimer = MathHelper.Lerp(ENTITY_HITFADETIME, 0.5f, Math.Max(0.0f, Health / (MAX_HEALTH * percent)));
        }

        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            base.Draw(instancedModelBatch);

            if (CurrentAIState == AIState.ShootingBeamAttack && beamModel != null)
            {
                // A quarter turn about Z: the z and w components are sin and cos of 45°. The beam
                // ring is drawn scaled by 2500.
                Quaternion q = new Quaternion(0.0f, 0.0f, 0.70710677f, 0.70710677f);
                Matrix scale = Matrix.CreateScale(2500.0f) * Matrix.CreateFromQuaternion(Origin * Orientation * q);

                instancedModelBatch.Draw(beamModel, scale, 1.0f, Vector3.Zero);
            }
        }
    }
}
