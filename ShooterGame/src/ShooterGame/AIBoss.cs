/*
 * Runs a boss enemy on top of the animated entity: each Think steers it toward the local player or
 * a random wander point, and emits engine trails from mesh positions. Spawning helpers build
 * spawn-script text and push it to GameSpawn as events tagged with EntityNumber, so Killed can
 * cancel any still pending. Collision tests the weak point first, then named shield meshes, before
 * falling back to the base sphere test. ConfigureModelParts must run once the model is loaded,
 * because the Shields and trailEmitter lists that Intersects, Think and EnableEngineTrail iterate
 * are only created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;
using ShooterGame;
using Collision;
using ContentAssembly;
using Particle3D;
using GameScript;
using SpawnPattern;

namespace ShooterGame
{
    public class AIBoss : AnimatedEntity
    {
        //----------------------------------------------------------------------------------------
        // MEMBERS
        //----------------------------------------------------------------------------------------

        //our movement AI system
        protected float MoveSpeed { get; set; }
        /// <summary>
        /// World-space point the boss steers toward; Vector3.Zero means no target, which
        /// TargetReached treats as already reached.
        /// </summary>
        protected Vector3 TargetOrigin;
        protected Entity TargetEnemy;
        /// <summary>
        /// Wander countdown in seconds: Think counts it down to exactly 0, and TargetReached then
        /// reports arrival; a negative value, as set by Spawn, keeps the timer off.
        /// </summary>
        protected float TargetTime;
        protected float VelocityBlendRate { get; set; }
        protected float AvoidanceRadius { get; set; }

        //boss helpers
        protected List<Particle3D.ModelMeshNode> trailEmitter;
        protected List<ModelMesh> Shields;
        protected ModelMesh WeakPoint;
        /// <summary>
        /// Multiplier on the weak point mesh radius only, so a mesh radius of 10 with a scale of
        /// 1.5 gives a 15-unit hit sphere.
        /// </summary>
        protected float WeakPointScale;
        public BoundingSphere WeakPointBounds
        {
            get
            {
                if (WeakPoint != null)
                {
                    // The radius is scaled but the center is moved by the entity Transform;
                    // without a weak point mesh the whole AbsBounds counts as the weak point.
                    BoundingSphere origSphere = new BoundingSphere(WeakPoint.BoundingSphere.Center,
                        WeakPoint.BoundingSphere.Radius * WeakPointScale);
                    origSphere.Center = Vector3.Transform(origSphere.Center, Transform);
                    return origSphere;
                }
                
                return AbsBounds;
            }
        }

        //call in subclass to configure different part nodes to be used when this object is 
        //rendering, ex: the weakpoint/shield
        public void ConfigureModelParts(string weakpoint, string engineParticle)
        {
            // Resets all part lists, so a second call rebuilds them from scratch instead of
            // appending.
            WeakPoint = null;
            Shields = new List<ModelMesh>();
            trailEmitter = new List<ModelMeshNode>();
            ModelMeshNode node = new ModelMeshNode();

            if (Model.GetGraphicsModel() != null)
            {
                foreach (ModelMesh mesh in Model.GetGraphicsModel().Meshes)
                {
                    // Checks run in order: a mesh named with "engine" is never taken as a weak
                    // point or shield, and if several meshes match the weak point name the last
                    // one wins.
                    if (mesh.Name.Contains("engine")) //engine
                    {
                        ParticleSystem particlesystem =
                           ParticleManager.GetParticleSystem(engineParticle);
                        node.emitter = new ParticleEmitter(10.0f, Vector3.Zero);
                        node.emitter.AddParticleSystem(particlesystem);
                        // Trails start off and are switched on through EnableEngineTrail.
                        node.emitter.Enabled = false;
                        node.reference = mesh;
                        trailEmitter.Add(node);
                    }
                    else if (!String.IsNullOrEmpty(weakpoint) && mesh.Name.Contains(weakpoint)) //weakpoint
                    {
                        WeakPoint = mesh;     
                    }
                    else if (mesh.Name.Contains("shield")) //shield
                    {
                        Shields.Add(mesh);
                    }
                }
            }
        }

        public override void LoadContent()
        {
            base.LoadContent();                    
            // Loads the warning splash up front and registers it under the same key in the
            // procedural texture table, so ShowWarning finds it already loaded.
            Texture2D t = ThreadSafeContentManager.LoadContent<Texture2D>
                                                      ("Textures/Hud/WarningSplash");            
            ContentAssembly.ThreadSafeContentManager.ProceduralTextures["Textures/Hud/WarningSplash"] = t;
        }

        protected void ShowWarning()
        {
            Texture2D splash = ThreadSafeContentManager.LoadContent<Texture2D>
                  ("Textures/Hud/WarningSplash");
            Rectangle screen = new Rectangle(0, 0, Globals.ScreenResolution.VirtualWidth,
                Globals.ScreenResolution.VirtualHeight);

            AudioManager.PlayCue("WarningSiren");

            ScreenEffect.DrawEffect(BlendState.NonPremultiplied, splash, null, null, 0.0f, 3.5f,
                3.0f, Color.White, Color.White);
            ScreenEffect.ZoomBlur(BlendState.Additive, 0.0f, 0.5f, 1.0f, screen, splash,
                Color.Tomato, Color.White, 300.0f, 10);

            // The HUD countdown uses WaitToDropTime, the same delay Entity.Think waits out before
            // the boss starts dropping, so it should run after PrepareToDrop has set that delay.
            Program.game.Hud.SetETATimer(WaitToDropTime, "BOSS ETA");
        }

        protected void CallMissileStrike(int count)
        {
            // Zero or negative counts push nothing, not even the sirens.
            if (count <= 0) { return; }            
            string spawnScript = String.Empty;
            spawnScript += "count " + count + ";\n";
            spawnScript += "delaytime 0.1;\n";
            spawnScript += "velocity " + 0 + ";\n";
            spawnScript += "spawn " + "AIStrikeMissile" + ";\n";
            spawnScript += "pattern " + "Random" + ";\n";

            // Both sounds and the pattern carry this boss's EntityNumber, so Killed removes any
            // that have not fired yet.
            GameSpawn.PushEvent(new PlaySound("WarningSiren", EntityNumber));
            GameSpawn.PushEvent(new PlaySound("WarningMissileStrike",
                EntityNumber));
            GameSpawn.PushEvent(new Pattern(spawnScript, EntityNumber));
            return;
        }

        protected void CallReenforcements(Type type, string pattern, int count)
        {
            CallReenforcements(type, pattern, count, 0);
        }

        protected void CallReenforcements(Type type, string pattern, int count, float delay)
        {
            if (count <= 0) { return; }

            // Scales the count with the wave: count * (wave + 2) / 2, truncated. With CurrentWave
            // 0 (wave 1), a count of 4 becomes 6 and a count of 3 becomes 4; with CurrentWave 2, 4
            // becomes 10.
            int gameWave = Math.Max(0, GameSpawn.CurrentWave) + 1;
            count = (int)(count * (gameWave + 2) / 2.0f);

            //verify we can spawn this many of the given type on the map
            if (GameSpawn.AllEnemyTypes.ContainsKey(type))
            {
                // Caps the scaled count at the per-type limit when GameSpawn lists the type;
                // unlisted types keep the scaled count.
                int maxPossible = GameSpawn.AllEnemyTypes[type];
                count = Math.Min(count, maxPossible);
            }

            string spawnScript = String.Empty;
            spawnScript += "count " + count + ";\n";
            spawnScript += "delaytime " + delay + ";\n";
            spawnScript += "velocity " + 0 + ";\n";
            // The type's simple class name becomes the spawn keyword, and the group is placed
            // relative to the player, not the boss.
            spawnScript += "spawn " + type.Name + ";\n";
            spawnScript += "pattern " + pattern + ";\n";
            spawnScript += "origin Player;\n";            
            GameSpawn.PushEvent(new Pattern(spawnScript, EntityNumber));
            return;
        }

        /// <summary>
        /// Hook for subclasses to refresh boss HUD elements; it runs after every hit and on death.
        /// </summary>
        protected virtual void UpdateHud()
        {           
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);
            MoveSpeed = 0.25f;
            AvoidanceRadius = 0.0f;
            VelocityBlendRate = 10.0f;
            TargetOrigin = Vector3.Zero;
            // Starts chasing the local player; TargetTime -1 keeps the wander timer off until
            // ConfigureToWander or a subclass sets it.
            TargetEnemy = Program.game.LocalPlayer;
            TargetTime = -1.0f;
            WeakPointScale = 1.0f;
        }

        //Boss objects can be shot at the weakpoint or shield.  If they are shot at the shield,
        //then no damage will be registered to the attacker.
        public override Entity Intersects(Vector3 Center, float Radius)
        {
            // Broad test against AbsBounds first; only then are the weak point and shields
            // checked.
            if (GameUtil.Intersects(AbsBounds.Center, AbsBounds.Radius, Center, Radius))
            {
                if (GameUtil.Intersects(WeakPointBounds, Center, Radius))
                {
                    return this;
                }
                else if (Shields.Count > 0)
                {
                    // When shields exist but none is touched, the hit misses entirely, even inside
                    // the broad sphere.
                    foreach(ModelMesh shield in Shields)
                    {
                        // Shield spheres keep their mesh radius and only have their center
                        // transformed, unlike the weak point, which also applies WeakPointScale.
                        BoundingSphere origSphere = new BoundingSphere(shield.BoundingSphere.Center,
                            shield.BoundingSphere.Radius);
                        origSphere.Center = Vector3.Transform(origSphere.Center, Transform);
                        if (GameUtil.Intersects(origSphere.Center, origSphere.Radius, Center, Radius))
                        {
                            return this;
                        }
                    }
                }
                else
                {
                    // With no shields, the base class decides the hit from the refined sphere
                    // collection or AbsBounds.
                    return base.Intersects(Center, Radius);
                }
            }

            return null;
        }

        public override void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            // Awards 500 points, which SpawnKillPoints cuts to 50 for a bomb kill, and only when
            // the attacker or its owner is a living Player.
            SpawnKillPoints(attacker, Origin, 500, type, Player.PointType.TYPE_SPACEJUNK);

            // Drops a SuperBomb at the boss position as a reward.
            SuperBomb bomb = SpawnPatternEvent.AllocEntity(typeof(SuperBomb)) as
                SuperBomb;
            Program.game.SpawnedEntities.Add(bomb);
            bomb.InitializeBomb(null, Origin);
            this.Health = 0;
            // Health is forced to 0 before the HUD refresh, so the display reads empty even after
            // a Killed call that ApplyDamage did not trigger.
            this.UpdateHud();
            // Cancels this boss's queued sounds and spawn patterns so nothing it ordered appears
            // after death.
            GameSpawn.RemoveEventsById(EntityNumber);
            Program.game.GameSave.GameData.enemiesKilled++;            
            base.Killed(attacker, type);
        }

        public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            // The base call may already run Killed, which refreshes the HUD, so a killing blow
            // refreshes it twice.
            base.ApplyDamage(attacker, ammount, type);
            this.UpdateHud();
        }

        protected bool TargetReached(float tolerance)
        {
            // An expired wander timer (exactly 0) counts as arrival whatever the distance.
            if (TargetTime == 0) { return true; }

            // Compares squared distances to avoid a square root: a tolerance of 100 accepts
            // positions within 10000 squared units.
            float distanceToTarget = Vector3.DistanceSquared(TargetOrigin, LinearOrigin);
            if (TargetOrigin == Vector3.Zero || (distanceToTarget <= (tolerance * tolerance)))
            {
                return true;
            }

            return false;
        }

        public void SetTarget(Entity target)
        {
            TargetEnemy = target;
            SelectTargetOrigin();
        }

        //selects a target position this bos should move to
        protected virtual void SelectTargetOrigin()
        {            
            // An interactable target is followed every frame; otherwise a new wander point is
            // picked only once the old one is reached or its timer expires.
            if (TargetEnemy != null && TargetEnemy.IsInteractable)
            {
                TargetOrigin = TargetEnemy.LinearOrigin; 
            }
            else if (TargetReached(AvoidanceRadius)) 
            {
                // A random angle around the Y axis is converted to a world point; the timer is
                // restarted only when it is in use (not negative).
                float angle = (float)(GameUtil.RANDOM.NextDouble() * (Math.PI * 2.0f));
                TargetOrigin = GameUtil.GetLinearOrigin(Quaternion.CreateFromAxisAngle(Vector3.UnitY,
                    angle));
                if (TargetTime >= 0) { TargetTime = 10.0f; }
            }  
        }                   

        //select a random target to fly to - returns an absolute orientation quaternion
        //moveSpeed: how fast do we rotate towards the given target
       protected virtual Quaternion GetChaseVelocity()
        {
            // Brings the target into the boss's local frame; its X and Y parts then set the turn
            // direction at MoveSpeed.
            Vector3 velocity = Vector3.Transform(TargetOrigin, Quaternion.Inverse(Origin));

            return GameUtil.CreateAngularVelocity(velocity.X, velocity.Y, MoveSpeed);           
        }

        public virtual void ApplyAvoidanceForces(Quaternion forces)
        {
            // Changes Origin directly, so avoidance moves the boss at once instead of through the
            // blended Velocity.
            this.Origin *= forces;
        }

        //resets all values so that we chase a wander position
        //result: our desired move position lies at MoveSpeed forward, with new target time
        protected void ConfigureToWander()
        {
            // The target is one MoveSpeed step ahead of the current heading, and the 10-second
            // timer forces a new pick if it is never reached.
            TargetTime = 10.0f;
            TargetEnemy = null;
            TargetOrigin = GameUtil.GetLinearOrigin(Origin * GameUtil.CreateAngularVelocity(0.0f,
                1.0f, MoveSpeed));
        }

        //Updates the velocity vector of the spawned AI object, determining how it orientates
        //to navigation points, as well as adjusting path with avoidance radius.
        //frametime: time since last update - scale based on delta time
        protected virtual void UpdateVelocityVector(float frametime)
        {
            // Does nothing while dropping or deleted, for a zero frame time, or while MoveSpeed is
            // 0.
            if (!this.CanUpdatePhysics) { return; }
            if (frametime <= 0 || MoveSpeed == 0) { return; }

            //check if the target is at a position we want to move to.  if so then change it.
            SelectTargetOrigin();           
            Quaternion targetVelocity = GetChaseVelocity();
            
            //apply steering forces
            if (AvoidanceRadius > 0.0f)
            {
                Quaternion avoidanceFactor = Quaternion.Identity;
                // Steering only runs with a positive AvoidanceRadius, which Spawn leaves at 0.
                if (GameUtil.GetSteeringAngle(null, this, AvoidanceRadius, 
                    MoveSpeed, ref avoidanceFactor))
                {
                    ApplyAvoidanceForces(avoidanceFactor);
                }
            }                     

            //blend velocity transition
            float blendAmt = MathHelper.Clamp(frametime * VelocityBlendRate, 0.0001f, 1.0f);
            // The blend is frame-time based: at 1/60 s with a rate of 10, Velocity moves about
            // 16.7% of the way to the target; frames of 0.1 s or longer snap straight to it.
            Velocity = Quaternion.Lerp(Velocity, targetVelocity, blendAmt);

            //push velocity vec to max along MoveSpeed
            Velocity = GameUtil.NormalizeVelocity(Velocity, MoveSpeed);            
        }

        //used for turning the ai fighters move trail on and off
        protected void EnableEngineTrail(bool enabled)
        {
            foreach (ModelMeshNode node in trailEmitter)
            {
                node.emitter.Enabled = enabled;
            }
        }

        public override void Think(float frametime)
        {
            // Steering runs before the countdown, so a timer that hits 0 this frame is acted on
            // next frame.
            UpdateVelocityVector(frametime);
            if (CanUpdatePhysics && TargetTime > 0)
            {
                // Clamped at 0 so TargetReached's exact zero check fires.
                TargetTime = MathHelper.Max(TargetTime - frametime, 0);                
            }

            //update the trail origins
            Matrix transform = Transform;
            Vector3 emitterPos;
            foreach (ModelMeshNode node in trailEmitter)
            {
                if (node.reference != null)
                {
                    // Each trail follows its engine mesh's bounding-sphere center in world space;
                    // nodes without a mesh use the entity position.
                    emitterPos = Vector3.Transform(node.reference.BoundingSphere.Center, transform);                    
                }
                else
                {
                    emitterPos = transform.Translation;
                }
                node.emitter.Update(frametime, emitterPos, transform);
            }

            // Runs last so the animated model updates after this frame's steering.
            base.Think(frametime);
        }

        //spawns a random group of enemies around the boss
        protected void SpawnGroup(int maxHealth, int bossLevel, bool onTheGround)
        {
            // Does nothing while the game disallows enemy spawns.
            if (!Program.game.EnemySpawnsAllowed) { return; }

            //see how much health we currently have and from this create a max 
            //spawn count of enemies.  As we kill the boss, the spawn count increases
            int gameWave = Math.Max(0, GameSpawn.CurrentWave) + 1;
            // Group size grows as the boss weakens: ceil(lerp(wave * 10, 1, Health / maxHealth)).
            // In wave 1, full health gives 1, half health gives ceil(5.5) = 6, and zero health
            // gives 10.
            int maxSpawn = (int)Math.Ceiling((float)MathHelper.Lerp(gameWave * 10.0f, 1,
                (float)this.Health / (float)maxHealth));
            // Higher waves and boss levels unlock more of the common enemy types; one is chosen at
            // random from the first maxKeys.
            int maxKeys = Math.Min(GameSpawn.CommonEnemyTypes.Keys.Count,
                gameWave + bossLevel + 2);
            Type choose = DictionaryUtil<Type, int>.GetKeyByIndex(
                GameSpawn.CommonEnemyTypes, GameUtil.RANDOM.Next(0, maxKeys));

            if (choose != null)
            {
                // The boss radius plus 150, divided by 2500 (the radius UpdateBounds projects
                // onto), places the group's center just clear of the boss.
                float spawnRadius = (this.Bounds.Radius + 150.0f) / 2500.0f;
                Quaternion spawnPosition = Origin * Orientation * GameUtil.CreateAngularVelocity(0.0f,
                    -1.0f, spawnRadius / (1.0f / 60.0f));
                
                // The per-type limit caps the group, and the spawnRadius variable is reused as the
                // scatter radius, 50 on the ground or 1000 in the air.
                maxSpawn = Math.Min(maxSpawn, GameSpawn.CommonEnemyTypes[choose]);
                spawnRadius = (onTheGround ? 50.0f : 1000.0f) / 2500.0f;

                float maxSpawnRadius = 0;     
                for(int i = 0; i < maxSpawn; i++)
                {                    
                    Entity drone = SpawnPatternEvent.AllocEntity(choose, true);
                    Program.game.SpawnedEntities.Add(drone);
                    // Ground spawns drop from zero height with no wait, so they appear at once.
                    if (onTheGround) { drone.PrepareToDrop(0, 0, 1); }

                    Quaternion v = GameUtil.GetRandomVelocity(spawnRadius /
                        (1.0f / 60.0f));
                    drone.Spawn(spawnPosition * v);

                    //if the entity is dropped from the sky, then we must calculate the
                    //bounds first before we can calculate how much to space objects when dropping
                    //from the sky - otherwise we will get a visual overlap due to based on
                    //out of date bounding box
                    drone.UpdateBounds();
                    maxSpawnRadius = Math.Max(maxSpawnRadius, drone.AbsBounds.Radius);                    
                }                

                // Effects play only for ground groups that spawned at least one enemy.
                if (onTheGround && maxSpawn > 0)
                {
                    AudioManager.PlayCue("EnemySpawn");

                    DiskEffectEntity diskDistortion =
                        SpawnPatternEvent.AllocEntity(typeof(DiskEffectEntity)) as
                        DiskEffectEntity;
                    Program.game.SpawnedEntities.Add(diskDistortion);

                    // Disk radius is the scatter radius plus twice the largest enemy radius, at
                    // least 150: 50 + 2 * 40 = 130 becomes 150.
                    float radius = spawnRadius * 2500.0f + maxSpawnRadius * 2.0f;
                    radius = Math.Max(radius, 150.0f);

                    diskDistortion.Radius = radius;
                    diskDistortion.ParticlesPerSecond = 50;
                    diskDistortion.ParticleName = "Particles/PlayerSpawn";
                    diskDistortion.Spawn(spawnPosition);   

                    diskDistortion = SpawnPatternEvent.AllocEntity(typeof(DiskEffectEntity)) as
                        DiskEffectEntity;
                    Program.game.SpawnedEntities.Add(diskDistortion);
                    // A second, smaller distortion disk is centered on the boss itself.
                    diskDistortion.Radius = radius * 0.5f;
                    diskDistortion.ParticlesPerSecond = 5;
                    diskDistortion.ParticleName = "Particles/Distortion";
                    diskDistortion.Spawn(Origin);
                    diskDistortion.Health = 1000;
                }
            }
        }
    }
}
