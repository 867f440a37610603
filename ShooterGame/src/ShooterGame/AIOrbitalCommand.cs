/*
 * Runs a boss fought in three stages, each against its own list of child hull pieces. The boss's
 * health, bounds and hit tests come from the list for the current stage. Damage that reaches the
 * boss is passed on to a surviving piece. When a piece dies, OnChildKilled calls in reinforcements
 * and, once the list is empty, either advances the stage or kills the boss. Think counts down the
 * shared timers and then runs one state machine per stage. Muzzle transforms from the weapon-piece
 * models drive the bullets, the beam's hit test, its particles and its drawing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ContentAssembly;


namespace ShooterGame
{
    public class AIOrbitalCommand : AIBoss
    {
        /// <summary>
        /// Stage 1 uses only Wander and WaitToAttack, stage 2 cycles through every state, and stage
        /// 3 alternates between Wander and WaitToAttack.
        /// </summary>
        enum AIState
        {
            WaitToAttack,
            Wander,
            ShootingBeamBegin,
            ShootingBeamCharging,
            ShootingBeamAttack,
            ShootingBullets
        }

        /// <summary>
        /// The numeric value of each stage is also its index into clusters, so this order must
        /// match the order of the model list in LoadContent: shields, then weapons, then body.
        /// </summary>
        enum AIBossStage
        {
            STAGE1,         // defend a planet from asteroid attacks
            STAGE2,         // tie fight attack from multiple fighters
            STAGE3,         // final battle
        }

        /// <summary>
        /// Base health of one piece. Spawn adds the wave number to each piece, but UpdateHealth
        /// counts only this base per piece toward MAX_HEALTH.
        /// </summary>
        private const int MAX_HEALTH_PER_PIECE = 150;

        /// <summary>
        /// Sum of MAX_HEALTH_PER_PIECE over every piece in the current stage's list, dead or alive,
        /// recomputed by UpdateHealth. It is the denominator for the HUD bar, the missile count and
        /// the fire interval.
        /// </summary>
        private int MAX_HEALTH;
        private AIBossStage CurrentStage = AIBossStage.STAGE1;
        private AIState CurrentAIState = AIState.Wander;

        /// <summary>
        /// In the stage 2 beam attack it is the 4 second beam duration; in the bullet states it is
        /// the delay until the next volley.
        /// </summary>
        private float WeaponTimer = 0;
        /// <summary>
        /// Length of one stage 2 bullet phase, counted down only inside ShootingBullets.
        /// </summary>
        private float TriggerTimer = 0;
        /// <summary>
        /// Seconds to hold the current state. Think lowers it toward zero only while
        /// CanUpdatePhysics is true, and the stage state machines mostly act only once it reaches
        /// zero.
        /// </summary>
        private float WaitState = 0;
        /// <summary>
        /// Countdown to the next batch of 20 asteroids; Think reloads it to 5 seconds in every
        /// stage.
        /// </summary>
        private float EntitySpawnTimer = 0;

        /// <summary>
        /// Recomputed on every ThinkStage2 call; true only in the three beam states.
        /// </summary>
        private bool CanDamage = false;
        /// <summary>
        /// Counts exits from Wander in stage 2: three bullet phases come first, then one beam.
        /// </summary>
        private int ShootCount = 0;
        /// <summary>
        /// Either +1 or -1, flipped before each beam, so consecutive beams sweep in opposite
        /// directions around Z.
        /// </summary>
        private int BeamDirection = 1;

        /// <summary>
        /// One list per stage, indexed by (int)CurrentStage. The second list holds the four weapon
        /// pieces, whose models also supply muzzle positions in stages 2 and 3.
        /// </summary>
        private List<AIBossCore>[] clusters;
        private InstancedModel beamModel = null;
        /// <summary>
        /// One emitter per weapon index 0 to 3, matching GetWeaponTransform; they are enabled only
        /// while the beam fires.
        /// </summary>
        private List<Particle3D.PlanetSurfaceParticleEmitter> beamEmitters = null;


        public AIOrbitalCommand()
        {
            // The three lists are created once here and refilled by LoadContent, so they exist
            // before any content is loaded.
            clusters = new List<AIBossCore>[3];

            clusters[0] = new List<AIBossCore>();
            clusters[1] = new List<AIBossCore>();
            clusters[2] = new List<AIBossCore>();
        }
        /* Compute bounds from the pieces of the active cluster */
        public void UpdateLocalBounds()
        {
            // Merges the bounds of the live pieces. FindIndex returns -1 when none are live, and
            // Math.Max turns that into 0, so the first piece's bounds are used even after a stage
            // is cleared. The list must hold at least one piece.
            List<AIBossCore> cluster = clusters[(int)CurrentStage];

            int first = Math.Max(cluster.FindIndex(c => !c.DeleteEntity), 0);
            Bounds = cluster[first].Model.GetModelBounds();
            for (int i = first + 1; i < cluster.Count; i++)
            {
                if (!cluster[i].DeleteEntity)
                {
                    Bounds = BoundingSphere.CreateMerged(Bounds, cluster[i].Model.GetModelBounds());
                }
            }
        }
        /// <summary>
        /// Returns the live current-stage piece that was hit, the boss itself when only a live
        /// piece of another stage was hit, or null. The per-piece tests run only after the coarse
        /// AbsBounds test passes.
        /// </summary>
        public override Entity Intersects(Vector3 Center, float Radius)
        {
            /* Use a default bounding sphere, then test against the bounding spheres around individual parts */
            if (GameUtil.Intersects(AbsBounds.Center, AbsBounds.Radius, Center, Radius))
            {
                foreach (Entity child in clusters[(int)CurrentStage])
                {
                    if (!child.DeleteEntity)
                    {
                        Entity hit = child.Intersects(Center, Radius);
                        if (hit != null)
                        {
                            return hit;
                        }
                    }
                }
                /* 
                Stage 2 keeps dead parts so the plane model doesnt overlap 
                over the destroyed hull pieces of the mothership.
                We check through all sets to see if the shooter has actually
                hit anything and return it as a valid hit
                */
                foreach (List<AIBossCore> cluster in clusters)
                {
                    foreach (AIBossCore child in cluster)
                    {
                        if (!child.DeleteEntity && child.Intersects(Center, Radius) != null)
                        {
                            return this;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Any piece taking damage refreshes the HUD, which also recomputes Health and MAX_HEALTH.
        /// </summary>
        public override void OnChildDamaged(Entity attacker, Entity child, BulletManager.WeaponType type)
        {
            UpdateHud();
        }
        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            /* Kill parent boss, then stop the beam sounds */
            base.Killed(attacker, type);
            // All three cues are stopped so that a kill at any point in the beam sequence (start,
            // loop or end) leaves no laser sound playing.
            AudioManager.StopCue("Laser_Start");
            AudioManager.StopCue("Laser_Loop");
            AudioManager.StopCue("Laser_End");
        }
        public override void OnChildKilled(Entity attacker, Entity child, BulletManager.WeaponType type)
        {
            /* Called when one of the child models dies */
            Quaternion Origin = this.Origin;

            // Every piece loss interrupts the current attack. The state machine restarts from
            // WaitToAttack after 2 seconds and the beam sounds are cut. Stage 1 then retargets,
            // stage 2 moves to Wander, and stage 3 waits while firing bullets.
            CurrentAIState = AIState.WaitToAttack;
            WaitState = 2.0f;
            AudioManager.StopCue("Laser_Start");
            AudioManager.StopCue("Laser_Loop");
            AudioManager.StopCue("Laser_End");

            /* Weapon pieces have their own bullet impact effects */
            if (type < BulletManager.WeaponType.MAX_WEAPON_TYPES)
            {
                // Only weapon types below MAX_WEAPON_TYPES get the explosion and the 100 kill
                // points.
                AddMechExplosionEffect(AbsBounds.Center, Transform, type);
                SpawnKillPoints(attacker, Origin, 100, type, Player.PointType.TYPE_ENEMY_HUNTER);
            }
            switch (CurrentStage)
            {
                // Defend the planet for a few seconds from other enemies to prevent loss

                case AIBossStage.STAGE1:
                case AIBossStage.STAGE2:
                    // Stages 1 and 2 call reinforcements on every piece loss; stage 3 gets none
                    // from here.
                    CallReenforcements();
                break;
            }

            // Checked after the reinforcements, so a stage's final piece still triggers them
            // before the stage changes.
            if (GetActiveClusterCount() == 0)
            {
                /* No moar pieces left at this stage */

                /* Move on to next stage */
                Particle3D.ParticleManager.AddEpicExplosion(AbsBounds.Center, Transform);
                AudioManager.PlayCue("RockExplosion", false);

                switch (CurrentStage)
                {
                    case AIBossStage.STAGE1:

                        // CurrentAIState is still WaitToAttack from above, so ThinkStage2 switches
                        // it to Wander once the 2 second wait ends.
                        CurrentStage = AIBossStage.STAGE2;
						
                        ConfigureToWander();
 
                        /* Move to 2nd level mothership fight */
                        break;
                    case AIBossStage.STAGE2:

                        CurrentStage = AIBossStage.STAGE3;

                        // WaitState is raised from 2 to 3 seconds here, and ThinkStage3 keeps
                        // firing bullets throughout that wait.
                        SetTarget(Program.game.LocalPlayer);

                        /* Prepare for combat state*/
                        WaitState = 3.0f;

                        break;
                    case AIBossStage.STAGE3:
                        Killed(attacker, type);
                    break;
                }
                /* Prepare a cool explosion */
                Entity responsible = attacker;
                // Credit goes to the attacker's owner when it has one, such as a projectile's
                // owner.
                if (responsible != null && responsible.Owner != null)
                {
                    responsible = responsible.Owner;
                }

                // The bomb is placed at the Origin captured at the start of the method.
                SuperBomb blast = (SuperBomb)SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(SuperBomb));
                Program.game.SpawnedEntities.Add(blast);
                blast.InitializeBomb(responsible, Origin);
            }
            // After a stage change this merges the new stage's pieces, so Bounds and the hit tests
            // follow the new stage.
            UpdateLocalBounds();
        }
        private void TeleportEffect()
        {
            // Spawns two disk effects at Origin, each twice the boss radius: spawn particles at 50
            // per second and distortion particles at 5 per second.
            DiskEffectEntity Effect = (DiskEffectEntity)SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(DiskEffectEntity));

            Program.game.SpawnedEntities.Add(Effect);

            Effect.Radius = Bounds.Radius * 2;
            Effect.ParticlesPerSecond = 50;
            Effect.ParticleName = "Particles/PlayerSpawn";
            Effect.Spawn(Origin);

            Effect = (DiskEffectEntity)SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(DiskEffectEntity));
            Program.game.SpawnedEntities.Add(Effect);

            Effect.Radius = Bounds.Radius * 2;
            Effect.ParticlesPerSecond = 5;
            Effect.ParticleName = "Particles/Distortion";
            Effect.Spawn(Origin);
            Effect.Health = 1000;
        }

        private void CallReenforcements()
        {
            /* Missile strike between 20 - 40 depending on remaining health */

            float val = MathHelper.Lerp(40, 20, Math.Max(0, Health - 50) / (float)MAX_HEALTH);

            // Example with MAX_HEALTH 600: Health 350 gives t = 0.5 and 30 missiles. Full health
            // 600 gives t of about 0.917, or 21.7 missiles, truncated to 21. Health of 50 or less
            // gives 40.
            CallMissileStrike((int)val);

            // Stage 3 gets only the missile strike.
            if (CurrentStage == AIBossStage.STAGE3)
            {
                
                return;
            }
            else if (CurrentStage == AIBossStage.STAGE2)
            {
                /* Hard enougn */
                CallReenforcements(typeof(Asteroid), "Random", 20, Entity.ENTITY_HITFADETIME);
                CallReenforcements(typeof(AsteroidCluster), "Random", 4);

                CallReenforcements(typeof(AISnake), "Circle", 10, Entity.ENTITY_HITFADETIME);
                CallReenforcements(typeof(AILancer), "Random", 6, 1.0f);
            }
            else if (CurrentStage == AIBossStage.STAGE1)
            {
                CallReenforcements(typeof(Asteroid), "Random", 50, Entity.ENTITY_HITFADETIME);
                CallReenforcements(typeof(AIWeaver), "Random", 10);
            }
        }

        public List<AIBossCore> GetActiveCluster()
        {
            // Builds a new list on each call, holding only the current stage's pieces that are not
            // marked for deletion.
            List<AIBossCore> ret = new List<AIBossCore>();

            foreach (AIBossCore child in clusters[(int)CurrentStage])
            {
                if (!child.DeleteEntity)
                {
                    ret.Add(child);
                }
            }

            return ret;
        }
        public int GetActiveClusterCount()
        {
            int ret = 0;
            // Same filter as GetActiveCluster, but counts the pieces instead of copying them.
            foreach (Entity child in clusters[(int)CurrentStage])
            {
                if (!child.DeleteEntity)
                {
                    ret++;
                }
            }
            return ret;
        }
        public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            /*
                Check if attacker interects with the main part
                Types LIGHT,MEDIUM,HEAVY are from Projectiles bullets.
                Others are from melee/ship to ship collision.
            */
            Entity hit = Intersects(attacker.AbsBounds.Center, attacker.AbsBounds.Radius);
            // A projectile or contact hit (types up to CONTACT) that Intersects resolves to the
            // boss itself only spawns an impact and deals no damage. That case means a live piece
            // of another stage was hit. Hits resolved to a child piece or to nothing fall through.
            if (type <= BulletManager.WeaponType.CONTACT && hit == this)
            {
                AddImpactEffect((attacker != null ? attacker.AbsBounds.Center : LinearOrigin), Transform);

                return;
            }

            int count = GetActiveClusterCount();

            /* Start from the max to MIN */
            for (int i = clusters[(int)CurrentStage].Count - 1; i >= 0; i--)
            {
                // The whole amount goes to the last live piece in list order, whichever piece was
                // actually hit. For example, with pieces 0 to 3 and piece 3 dead, piece 2 takes it
                // all.
                if (!clusters[(int)CurrentStage][i].DeleteEntity)
                {
                    /* Inflict the entire ammount on first surviving piece */
                    clusters[(int)CurrentStage][i].ApplyDamage(attacker, ammount, type);
                    return;
                }
            }
        }
        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            // Prefers the parent's impact effect and falls back to the particle manager; it always
            // reports success.
            if (Parent == null || !Parent.AddImpactEffect(origin, this.Transform))
            {
                Particle3D.ParticleManager.AddImpactEffect(origin, Transform);
            }
            return true;
        }
        public override void LoadContent()
        {
            base.LoadContent();
            ConfigureModelParts("core", "Particles/RepulsarTrail");

            try
            {
                // If loading fails, beamModel stays null, and Think skips setting its time
                // parameter.
                beamModel = ThreadSafeContentManager.LoadContent<InstancedModel>( "Models/Projectiles/LaserHalfRing");
                beamModel.Initialize(Globals.GraphicDevice);
            }
            catch (Exception )
            {
                /* Do nothing */
                beamModel = null;
            }

            beamEmitters = new List<Particle3D.PlanetSurfaceParticleEmitter>();
            for (int i = 0; i < 4; i++)
            {
                Particle3D.PlanetSurfaceParticleEmitter beamEmitter;
                beamEmitter = new Particle3D.PlanetSurfaceParticleEmitter(10);
                beamEmitter.Direction = Particle3D.PlanetSurfaceParticleEmitter.Orientation.RIGHT;
                beamEmitter.AddParticleSystem(Particle3D.ParticleManager.GetParticleSystem("Particles/BombFlare"));
                beamEmitter.AddParticleSystem(Particle3D.ParticleManager.GetParticleSystem("Particles/Distortion"));
                beamEmitter.Enabled = false;
                beamEmitter.Time = 0.5f;
                beamEmitters.Add(beamEmitter);
            }

            /* Set up a new ring emitter test */
            Particle3D.ParticleSystem p = Particle3D.ParticleManager.GetParticleSystem("Particles/ChargeBeam");
            Particle3D.ModelMeshNode node = new Particle3D.ModelMeshNode();
            // This emitter is attached to WeakPoint and added to trailEmitter, disabled at first.
            // Its particles start 400 units out and move inward at 95% of that value (-380).
            node.emitter = new Particle3D.SphereParticleEmitter(10);
            ((Particle3D.SphereParticleEmitter)node.emitter).Uniform = false;
            ((Particle3D.SphereParticleEmitter)node.emitter).StartOffset = 400;
            ((Particle3D.SphereParticleEmitter)node.emitter).Velocity = ((Particle3D.SphereParticleEmitter)node.emitter).StartOffset * -0.95f;
            node.emitter.AddParticleSystem(p);
            node.emitter.Enabled = false;
            node.reference = WeakPoint;
            trailEmitter.Add(node);


            /* Note the order of these items! */
            string[] models = new string[] {
                "Models/Characters/OrbitalCmd/shield{0}",
                "Models/Characters/OrbitalCmd/weapon{0}",
                "Models/Characters/OrbitalCmd/body"
            };
            // List i gets models[i]: shield pieces for stage 1, weapon pieces for stage 2 and the
            // body for stage 3.
            for (int i = 0; i < models.Length; i++)
            {
                /* Import some predefined hull pieces, c1 - c4 */
                int pieces = models[i].Contains("{0}") ? 4 : 1;
                // Clearing first means a repeated LoadContent replaces the pieces rather than
                // adding to them.
                clusters[i].Clear();

                for (int j = 0; j < pieces; j++)
                {
                    AIBossCore child = (AIBossCore)SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(AIBossCore));
                    // The placeholder becomes 1 to 4, for example shield1 to shield4. The body
                    // path has no placeholder, so Format returns it unchanged.
                    string file = String.Format(models[i], (j + 1).ToString());
                    child.Parent = this;
                    child.LoadModel(file);
                    child.ConfigureModelParts("core", "Particles/RepulsarTrail");
                    clusters[i].Add(child);
                }
            }
        }
        public override void PrepareToDrop()
        {
            // Uses the default spawn height, an 8 second wait and a drop speed of 0.5.
            PrepareToDrop(ENTITY_SPAWNHEIGHT, 8, 0.5f);
        }
        public override void PrepareToDrop(float spawnheight, float wait, float dropspeed)
        {
            base.PrepareToDrop(spawnheight, wait, dropspeed);
            /* PrepareToDrop is for players only, however boss
            mechs are treated and initialized as players for the time being */
            foreach (List<AIBossCore> c in clusters)
            {
                foreach (AIBossCore child in c)
                {
                    // Children receive the boss's OrbitalHeight, WaitToDropTime and DropSpeed as
                    // read after the base call, not the arguments passed in.
                    child.PrepareToDrop(OrbitalHeight, WaitToDropTime, DropSpeed);
                }
            }
        }
        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            WeakPointScale = 2;
            VelocityBlendRate = 2;
            WeaponTimer = 0;
            TriggerTimer = 0;
            // The first asteroid batch arrives 1 second after spawning.
            WaitState = EntitySpawnTimer = 1.0f;
            CurrentAIState = AIState.Wander;
            CurrentStage = AIBossStage.STAGE1;
            CanDamage = false;
            ShootCount = 0;
            BeamDirection = 1;

            foreach (List<AIBossCore> c in clusters)
            {
                foreach (AIBossCore child in c)
                {
                    // Pieces of all three lists are spawned now, including those of later stages.
                    // For example, in wave 3 each piece gets 153 health.
                    child.Spawn(Origin);
                    child.Health = MAX_HEALTH_PER_PIECE + GameSpawn.CurrentWave;
                }
            }
            // Must follow the child loop, since Health is summed from the pieces' fresh values.
            UpdateHealth();
            UpdateLocalBounds();
            ShowWarning();
        }
        private void UpdateHealth()
        {
            // Example: four shields with one dead and the others at 150 give MAX_HEALTH 600 and
            // Health 450.
            Health = MAX_HEALTH = 0;
            foreach (AIBossCore child in clusters[(int)CurrentStage])
            {
                MAX_HEALTH += MAX_HEALTH_PER_PIECE;
                if (!child.DeleteEntity)
                {
                    Health += child.Health;
                }
            }
        }
        public override void UpdatePhysics(float frametime)
        {
            if (CanUpdatePhysics)
            {
                PushObstacles(Bounds.Radius);

                // Stage 3 spins the boss around Z at three turns per second (TwoPi * 3 rad/s)
                // while waiting and one turn per second otherwise. FireWeapon aims from the muzzle
                // position, so this spin sweeps the bullets around.
                if (CurrentStage == AIBossStage.STAGE3)
                {
                    float speed;
                    if (CurrentAIState == AIState.WaitToAttack)
                    {
                        speed = frametime * MathHelper.TwoPi * 3;
                    }
                    else
                    {
                        speed = frametime * MathHelper.TwoPi * 1;
                    }
                    Orientation *= Quaternion.CreateFromAxisAngle(Vector3.UnitZ, speed);
                }
            }
            base.UpdatePhysics(frametime);

            // Every piece of every list gets a physics update, not just the current stage's.
            foreach (List<AIBossCore> c in clusters)
            {
                foreach (AIBossCore child in c)
                {
                    child.UpdatePhysics(frametime);
                }
            }
        }
        protected override void UpdateHud()
        {
            HUD hud = Program.game.Hud;

            UpdateHealth();

            // For example, 450 of 600 shows a 0.75 bar.
            hud.SetBossHP(Health / (float)MAX_HEALTH);
        }
        protected override void SelectTargetOrigin()
        {
            // The base target pick runs only in stage 2 Wander and in stage 3 outside
            // WaitToAttack. Stage 1 sets TargetOrigin itself in ThinkStage1.
            if (CurrentStage == AIBossStage.STAGE3)
            {
                /* nothing last stage */
                if (CurrentAIState == AIState.WaitToAttack)
                {
                    return;
                }
            }
            else if (CurrentStage == AIBossStage.STAGE1 || CurrentAIState != AIState.Wander)
            {
                return;
            }
            base.SelectTargetOrigin();
        }

        protected override void UpdateVelocityVector(float frametime)
        {
            // In stages 1 and 2, any non-Wander state bleeds velocity toward identity at rate
            // frametime * 5 (about 8% per frame at 60 fps), bringing the boss to rest.
            if (CurrentStage != AIBossStage.STAGE3 && CurrentAIState != AIState.Wander)
            {
                Velocity = Quaternion.Lerp(Velocity, Quaternion.Identity, frametime * 5);
                return;
            }
            base.UpdateVelocityVector(frametime);
        }

        private void ThinkStage1(float frametime)
        {

            if (WaitState > 0)
            {
                return;
            }

            switch (CurrentAIState)
            {
                case AIState.Wander:
                    // At 60 fps this is 3750 / 60 = 62.5.
                    float desiredspeed = frametime * 2.0f * 0.75f * 100.0f * 25;

                    float speed = 0.75f;
                    // The target cruise speed halves once the target is within desiredspeed plus
                    // the boss radius.
                    if (TargetReached(desiredspeed + Bounds.Radius))
                    {
                        speed *= 0.5f;
                    }
                    MoveSpeed = MathHelper.Lerp(MoveSpeed, speed, frametime * 0.5f);

                    if (CanUpdatePhysics)
                    {
                        // Arrival uses the larger of desiredspeed and the radius, then the boss
                        // pauses for 2 seconds before the default case retargets.
                        if (TargetReached(Math.Max(desiredspeed, Bounds.Radius)))
                        {
                            WaitState = 2;
                            CurrentAIState = AIState.WaitToAttack;
                            break;
                        }
                        else if (!(MoveSpeed < 3 * 0.0625f))
                        {
                            /* Collide with target if there */
                            Entity hit = BoundingSphereIntersects(AbsBounds.Center, AbsBounds.Radius, this);
                            // Ramming applies only while MoveSpeed is at least 0.1875; any
                            // non-boss overlap takes 100 contact damage.
                            if (hit !=null && !hit.IsBoss)
                            {
                                hit.ApplyDamage(this, 100, BulletManager.WeaponType.CONTACT);
                            }
                        }
                    }
                    break;
                // Reached after a wait ends. The boss aims at the target's current position and
                // sets its velocity along its own local Y axis.
                default:
                    if (CanUpdatePhysics)
                    {
                        CurrentAIState = AIState.Wander;
                        if (TargetEnemy != null && TargetEnemy.IsInteractable)
                        {
                            TargetOrigin = TargetEnemy.LinearOrigin;
                            Vector3 dir = Vector3.Transform(Vector3.UnitY, Orientation);

                            Velocity = GameUtil.CreateAngularVelocity(dir.X, dir.Y, MoveSpeed);
                        }
                    }
                    break;
            }
        }
        private void ThinkStage2(float frametime)
        {
            // The boss creeps at 0.25 only while wandering and eases to a stop otherwise.
            float speed = CurrentAIState == AIState.Wander ? 0.25f : 0;
            MoveSpeed = MathHelper.Lerp(MoveSpeed, speed, frametime * 0.75f);

            CanDamage = (CurrentAIState == AIState.ShootingBeamBegin || CurrentAIState == AIState.ShootingBeamCharging);
            CanDamage |= CurrentAIState == AIState.ShootingBeamAttack;

            EnableEngineTrail(CurrentAIState == AIState.ShootingBeamBegin || CurrentAIState == AIState.ShootingBeamCharging);

            // The emitters update every frame before the WaitState check, so they follow the
            // muzzles even during waits.
            for (int i = 0; i < beamEmitters.Count; i++)
            {
                Matrix transform = GetWeaponTransform(i);
                beamEmitters[i].Enabled = (CurrentAIState == AIState.ShootingBeamAttack);
                beamEmitters[i].Update(frametime, Vector3.Zero, transform); 
            }

            if (WaitState > 0)
            {
                return;
            }

            switch (CurrentAIState)
            {
                case AIState.WaitToAttack:
                    CurrentAIState = AIState.Wander;
                    break;

                case AIState.Wander:

                    // ShootCount 1, 2 and 3 start bullet phases; the fourth visit starts a beam
                    // and resets the count.
                    if (++ShootCount <= 3)
                    {
                        CurrentAIState = AIState.ShootingBullets;
                        TriggerTimer = 4.0f;

                    }
                    else
                    {
                        CurrentAIState = AIState.ShootingBeamBegin;
                        ShootCount = 0;
                        BeamDirection = (BeamDirection >= 1 ? -1 : 1);
                    }

                    break;

                case AIState.ShootingBeamBegin:
                    /* Rotate to position for charge */
                    CurrentAIState = AIState.ShootingBeamCharging;
                    // The wait is the value StartAnim returns, but never less than 2 seconds.
                    WaitState = Model.StartAnim("PrepareToAttack");
                    WaitState = Math.Max(WaitState, 2);
                    CanDamage = true;
                    break;

                case AIState.ShootingBeamCharging:
                    /* Charge when prepared */
                    if ((Model.CurrentAnim == "Charging" || Model.CurrentAnim == String.Empty) && Model.AnimComplete)
                    {
                        // The first visit starts Charging and waits 3 seconds. A later visit with
                        // Charging (or no animation) complete starts the 4 second beam.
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
                    /* Attack with beam */
                    UpdateBeam(frametime);
                    break;

                case AIState.ShootingBullets:

                    /* Update bullet attack for a while and start another cycle */
                    TriggerTimer = Math.Max(0, TriggerTimer - frametime);
                    // Each phase lasts the 4 seconds from TriggerTimer, followed by a 5 second
                    // wander. UpdateBullets still runs on the exit frame.
                    if (TriggerTimer <= 0)
                    {
                        CurrentAIState = AIState.Wander;
                        ConfigureToWander();

                        WaitState = 5;
                    }
                    UpdateBullets(frametime);
                    break;
            }
        }
        private void ThinkStage3(float frametime)
        {
            MoveSpeed = MathHelper.Lerp(MoveSpeed, 1, frametime * 0.25f);

            switch (CurrentAIState) {
                case AIState.WaitToAttack:
                    /* Allow time for spawn */
                    if (WaitState <= 0)
                    {
                        CurrentAIState = AIState.Wander;
                        VelocityBlendRate = 5;
                    }

                    // Bullets keep firing while waiting, paced only by WeaponTimer.
                    UpdateBullets(frametime);
                break;
                case AIState.Wander:
                    if (WaitState <= 0 && CanUpdatePhysics)
                    {
                        float scanradius = Bounds.Radius * 5;
                        Vector3 newdir = Vector3.Zero;
                        Entity proj;

                        // Any projectile within five times the boss radius triggers a dodge.
                        if ((proj = BulletManager.BoundingSphereIntersects(AbsBounds.Center, scanradius, null)) != null)
                        {

                            // A unit vector pointing from the target toward the boss.
                            Vector3 center = Vector3.Normalize(AbsBounds.Center - TargetOrigin);

                            Vector3 offset = AbsBounds.Center - proj.LinearOrigin;
                            float dist = offset.LengthSquared();

                            // Removing the part of offset along center leaves only the sideways
                            // component, which is then multiplied by the squared distance.
                            newdir = offset - center * Vector3.Dot(center, offset);
                            newdir *= dist;

                            // This is near zero when the projectile lies on the target line, so a
                            // random direction is used instead.
                            if (newdir.LengthSquared() < 1)
                            {
                                newdir = GameUtil.GetRandomVector(1, 1, 1);
                            }

                            // Moved into the boss-local frame before the angular velocity is built
                            // from its X and Y.
                            newdir = Vector3.Transform(newdir, Quaternion.Inverse(Origin));
                            Velocity += GameUtil.CreateAngularVelocity(newdir.X, newdir.Y, MoveSpeed * 4);
                            // The boss pauses for 1 second at blend rate 2, and WaitToAttack
                            // returns it to Wander at blend rate 5.
                            CurrentAIState = AIState.WaitToAttack;
                            VelocityBlendRate = 2;
                            WaitState = 1;
                        }

                    }
                    break;
            }
        }
        public override void Think(float frametime)
        {
            base.Think(frametime);

            Matrix transform = Transform;
            foreach (List<AIBossCore> c in clusters)
            {

                foreach (AIBossCore child in c)
                {
                    // The models of every piece follow the boss transform, but only the current
                    // stage's pieces run their own Think.
                    child.Model.Update(frametime, transform);
                }
            }
            foreach (AIBossCore child in clusters[(int)CurrentStage])
            {
                child.Think(frametime);
            }

            Model.SetEffectParameter("Time", spawnTime + timeElapsed);
            if (beamModel != null)
            {
                beamModel.SetEffectParameter("Time", spawnTime + timeElapsed);
            }

            if (CanUpdatePhysics)
            {
                // The timers pause while physics cannot update, so waits do not expire during that
                // time.
                WaitState = Math.Max(0, WaitState - frametime);
                EntitySpawnTimer = Math.Max(0, EntitySpawnTimer - frametime);

                // Asteroids arrive every 5 seconds in all three stages.
                if (EntitySpawnTimer <= 0)
                {
                    /* Spawn a bunch of asteroids to make the game crazy */
                    EntitySpawnTimer = 5;
                    CallReenforcements(typeof(Asteroid), "Random", 20);
                }
            }

            // The stage logic runs after the countdown, so it sees this frame's reduced WaitState.
            switch (CurrentStage)
            {
                case AIBossStage.STAGE1:
                    ThinkStage1(frametime);
                    break;
                case AIBossStage.STAGE2:
                    ThinkStage2(frametime);
                    break;
                case AIBossStage.STAGE3:
                    ThinkStage3(frametime);
                    break;
            }
        }
        private void UpdateBeam(float frametime)
        {
            if (!CanUpdatePhysics)
            {
                return;
            }
            /* Rotate a 180 degree over the course of the beam */
            float beamwidth = Math.Min(MathHelper.Pi, MathHelper.Pi * 0.125f * 1 + GameSpawn.CurrentWave / 10f);
            // Example: in wave 5 the rate is 0.393 + 0.5 = 0.893 rad/s. From about wave 28 on it
            // is capped at Pi rad/s.
            float rotate = frametime * beamwidth * BeamDirection;
            Orientation *= Quaternion.CreateFromAxisAngle(Vector3.UnitZ, rotate);

            /* Stop movement */
            Velocity = Quaternion.Identity;

            // Velocity is reset to identity every frame, so the boss sweeps in place. After 4
            // seconds it goes idle, wanders and waits 5 seconds.
            WeaponTimer = Math.Max(0, WeaponTimer - frametime);
            if (WeaponTimer <= 0)
            {
                AudioManager.StopCue("Laser_Loop");
                AudioManager.PlayCue("Laser_End");
                Model.StartAnim("Idle");
                CurrentAIState = AIState.Wander;
                ConfigureToWander();

                WaitState = 5;
            }
            // The beams still fire on the frame the attack ends.
            for (int i = 0; i < clusters[1].Count; i++)
            {
                if (!clusters[1][i].DeleteEntity)
                {
                    FireBeam(i);
                }
            }
        }
        private bool InLineOfFire(Entity entity, Plane faceplane, Plane hitplane, ref BoundingSphere expanded)
        {
            expanded.Center = entity.AbsBounds.Center;
            expanded.Radius = entity.AbsBounds.Radius * 3;
            // Both planes pass through the world origin (D = 0). The enum order is Front, Back,
            // Intersecting, so the sphere must not lie wholly on the Forward side, and it must
            // straddle the plane whose normal is Right. Tripling the radius widens the zone. The
            // same sphere is reused through ref.
            if (faceplane.Intersects(expanded) >= PlaneIntersectionType.Back && hitplane.Intersects(expanded) == PlaneIntersectionType.Intersecting)
            {
                return true;
            }
            return false;
        }
        private Matrix GetWeaponTransform(int weapon)
        {
            // Weapon i is rotated by i * 90 degrees about -Z; for example, weapon 2 is rotated 180
            // degrees.
            Quaternion rotation = Quaternion.CreateFromAxisAngle(-Vector3.UnitZ, weapon * MathHelper.PiOver2);
            Matrix transform = GameUtil.MakeEntityTransform(Orientation * rotation, Origin);

            foreach (ModelMesh mesh in clusters[1][weapon].Model.GetGraphicsModel().Meshes)
            {
                if (mesh.Name.Contains("muzzle"))
                {
                    // The position becomes the first muzzle mesh's center under the boss
                    // transform. If no muzzle mesh exists, the position from MakeEntityTransform
                    // is kept.
                    transform.Translation = Vector3.Transform(mesh.BoundingSphere.Center, Transform);
                    break;
                }
            }
            return transform;
        }
        private void FireBeam(int weapon)
        {
            BoundingSphere expanded = new BoundingSphere();

            Matrix transform = GetWeaponTransform(weapon);
            Plane faceplane = new Plane(transform.Forward, 0.0f);
            Plane hitplane = new Plane(transform.Right, 0.0f);


            Player player = Program.game.LocalPlayer;
            // The local player is tested separately and must also allow damage.
            if (player.IsInteractable && player.CanDamage && InLineOfFire(player, faceplane, hitplane, ref expanded))
            {
                player.ApplyDamage(this, 100, BulletManager.WeaponType.CONTACT);
            }
            for (int i = Program.game.SpawnedEntities.Count - 1; i >= 0; i--)
            {
                Entity entity = Program.game.SpawnedEntities[i];
                // Walks backwards over spawned entities, skipping the boss itself, other bosses,
                // bombs and pickups. Each one in the beam takes 100 contact damage on every frame
                // it stays there.
                if (entity != this && !entity.IsBoss && entity.IsInteractable && !(entity is SuperBomb) && !(entity is AIPickup) && InLineOfFire(entity, faceplane, hitplane, ref expanded))
                {
                    entity.ApplyDamage(this, 100, BulletManager.WeaponType.CONTACT);
                }
            }
            foreach (Entity bullet in BulletManager.SpawnedBullets)
            {
                // Bullets in the beam that are not on the player team are deleted.
                if (bullet.Team != EntityTeam.TEAM_PLAYER && InLineOfFire(bullet, faceplane, hitplane, ref expanded))
                {
                    bullet.DeleteEntity = true;
                }
            }
        }
        private void UpdateBullets(float frametime)
        {
            WeaponTimer = Math.Max(0, WeaponTimer - frametime);
            if (!CanUpdatePhysics || WeaponTimer > 0)
            {
                return;
            }
            for (int i = 0; i < clusters[1].Count; i++)
            {
                // Stage 3 fires from all four weapon slots even though their pieces died in stage
                // 2, since their models still give muzzle positions.
                if (CurrentStage == AIBossStage.STAGE3 || !clusters[1][i].DeleteEntity)
                {
                    FireWeapon(i);
                }
            }
        }
        private void FireWeapon(int weapon)
        {
            float CurWave = Math.Max(0, GameSpawn.CurrentWave) + 1;
            int pellets;
            float wave;

            Matrix transform = GetWeaponTransform(weapon);
            pellets = 1;
            pellets = Math.Min(pellets, 100);
            // Only timeElapsed is scaled, so the sine completes one cycle every 4 seconds of
            // timeElapsed, shifted by spawnTime.
            wave = spawnTime + timeElapsed * MathHelper.TwoPi * 0.25f;
            // This equals Radius * 0.012; for example, a radius of 500 gives 6.
            float speed = Bounds.Radius * 0.5f / 2500.0f / (1.0f / 60.0f);

            // The muzzle's angle within the boss-local XY plane, which sets the base firing
            // direction.
            Vector3 local = Vector3.Transform(transform.Translation, Quaternion.Inverse(Origin));
            local.Z = 0;
            local.Normalize();
            float theta = (float)Math.Atan2(local.Y, local.X);

            for (int i = 0; i < pellets; i++)
            {
                // Sweeps within about ±38 degrees (0.85 of 45 degrees) of the muzzle direction.
                float angle = (float)Math.Sin(wave) * MathHelper.PiOver4 * 0.85f;
                float cos = (float)Math.Cos(theta + angle);
                float sin = (float)Math.Sin(theta + angle);

                Quaternion spawnpoint = Origin * GameUtil.CreateAngularVelocity(cos, sin, speed);
                BulletManager.Projectile bullet = BulletManager.AllocBullet();

                bullet.Spawn(spawnpoint);
                bullet.Orientation = GameUtil.GetLocalOrientation(cos, sin);
                bullet.Health = 5000;
                bullet.Owner = this;
                bullet.Type = BulletManager.WeaponType.ENEMY_PLASMAGUN;
                bullet.Spinrate = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.25f);
                bullet.Team = Team;

                bullet.UpdateBounds();
                bullet.Velocity = GameUtil.CreateAngularVelocity(cos, sin, 0.25f);

            }
            // A higher health share means a shorter interval. Example with wave 0 and MAX_HEALTH
            // 600: Health 600 gives 0.5 seconds, and Health 300 gives the midpoint between
            // ENTITY_HITFADETIME and 0.5.
            WeaponTimer = MathHelper.Lerp(Entity.ENTITY_HITFADETIME, 0.5f, Math.Max(0,Health / (MAX_HEALTH * CurWave)));
        }


        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            base.Draw(instancedModelBatch);
            foreach (List<AIBossCore> c in clusters)
            {
                foreach (AIBossCore child in c)
                {
                    child.Draw(instancedModelBatch);
                }
            }

            /* Draw targteting */
            if (CanUpdatePhysics && CurrentStage == AIBossStage.STAGE1 && CurrentAIState == AIState.Wander)
            {
                // Draw emblem above the selected target 
                Vector3 ltarget = Vector3.Transform(TargetOrigin, Quaternion.Inverse(Origin));
                // The target emblem is drawn only during stage 1 Wander.
                float dist = GameUtil.VectorAngle(TargetOrigin, LinearOrigin);
                Quaternion angvel = GameUtil.CreateAngularVelocity(ltarget, dist / (1.0f / 60.0f));
                angvel = Origin * angvel;

                Quaternion rot = GameUtil.GetChaseOrientation(Origin, TargetOrigin);

                // Pulses between 0.75 and 1.0, scaled to the boss radius relative to the lock
                // model's radius.
                float scale = (float)Math.Sin(spawnTime + timeElapsed * MathHelper.TwoPi * 2.0f) * 0.50f + 0.50f;
                scale = scale * 0.25f + 0.75f;
                scale *= Bounds.Radius / Globals.targetLockModel.Bounds.Radius;
                Matrix ret = GameUtil.MakeEntityTransform(rot, angvel, OrbitalHeight);
                ret = Matrix.CreateScale(scale) * ret;

                instancedModelBatch.Draw(Globals.targetLockModel, ret, 0.33f, Vector3.Zero);
            }

            /* Render beam if enabled */
            if (CurrentAIState == AIState.ShootingBeamAttack)
            {
                for (int i = 0; i < clusters[1].Count; i++)
                {
                    Entity weapon = clusters[1][i];
                    if (!weapon.DeleteEntity)
                    {
                        // Scaled by 2500 and oriented like the weapon, with the translation zeroed
                        // so the ring is centred on the world origin.
                        Matrix world = Matrix.CreateScale(2500) * GetWeaponTransform(i);
                        world.Translation = Vector3.Zero;
                        instancedModelBatch.Draw(beamModel, world, 1.0f, Vector3.Zero);
                    }
                }
            }
        }
    }
}
