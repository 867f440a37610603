/*
 * Groups CLUSTERCOUNT Asteroid parts into one drifting boulder that moves, spins and avoids other
 * objects as one body. The parts are allocated in LoadContent and given the cluster as Parent.
 * Each physics step, the cluster moves first and then updates each part, so the parts copy the
 * cluster's new Origin and Orientation. Hits, pushes and intersection tests go to the parts still
 * alive, with DeleteEntity false. Each time a part dies, OnChildKilled may drop a loose Asteroid
 * and shrinks the bounds. When no part is left, the cluster explodes and marks itself deleted.
 */
using System;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using ContentAssembly;

namespace ShooterGame
{
    public class AsteroidCluster : Entity
    {
        public const int CLUSTERCOUNT = 8;
        public const float ASTEROID_MOVESPEED = 0.1875f;
        public Quaternion Spinrate;///< The rate an instance applies a delta rotation to its Orientation

        /// <summary>
        /// Parts in a fixed order. Part i uses model BoulderCluster/i. Parts are never removed,
        /// only marked as deleted.
        /// </summary>
        List<Asteroid> cluster;

        public AsteroidCluster() : base()
        {
            cluster = new List<Asteroid>();
        }

        /// <summary>
        /// The first live part that the sphere hits is returned, not the cluster itself.
        /// </summary>
        public override Entity Intersects(Vector3 Center, float Radius)
        {
            foreach (Asteroid a in cluster)
            {
                if (a.DeleteEntity == false)
                {
                    Entity result = (a.Intersects(Center, Radius));
                    if (result != null)
                        return result;
                }
            }

            return null;
        }

        public override void OnChildKilled(Entity attacker, Entity child, BulletManager.WeaponType type)
        {
            /// Spawn a loose asteroid with a velocity scaled by the cluster's size.
            if (type <= BulletManager.WeaponType.ENEMY_PLASMAGUN)
            {
                const int SPAWNSMALLERCLUSTER = 1;
                // A bigger cluster throws the loose rock further. With radius 500, the scale is
                // 0.2 and GetRandomVelocity gets 12, which is 0.2 per 60 Hz frame.
                float Velocityscale = (AbsBounds.Radius / 2500);

                for (int i = 0; i < SPAWNSMALLERCLUSTER; i++)
                {
                    Entity instance = SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(Asteroid));
                    instance.PrepareToDrop(0, 0, 1);
                    instance.Spawn(Origin * GameUtil.GetRandomVelocity(Velocityscale / (1.0f / 60.0f)));
                    Program.game.SpawnedEntities.Add(instance);
                }
            }

            // The last part is gone, so the whole cluster explodes and is deleted. Otherwise the
            // sphere shrinks to fit the parts that are left.
            if (GetActiveClusterCount() == 0)
            {
                Particle3D.ParticleManager.AddEpicExplosion(AbsBounds.Center, Transform);
                AudioManager.PlayCue("RockExplosion", false);
                DeleteEntity = true;
            }
            else
            {
                UpdateLocalBounds();
            }
        }

        public List<Asteroid> GetActiveCluster()
        {
            List<Asteroid> activeCluster = new List<Asteroid>();

            foreach (Asteroid a in cluster)
            {
                if (a.DeleteEntity == false)
                    activeCluster.Add(a);
            }

            return activeCluster;
        }

        public int GetActiveClusterCount()
        {
            int activeCount = 0;

            foreach (Asteroid a in cluster)
            {
                if (a.DeleteEntity == false)
                    activeCount += 1;
            }

            return activeCount;
        }

        public void ApplyAvoidanceForces(Quaternion forces)
        {
            // Steering is added to velocity and normalized to three quarters of the cluster's move
            // speed, so avoidance bends the path without speeding it up.
            Velocity = GameUtil.NormalizeVelocity(Velocity + forces, ASTEROID_MOVESPEED * 0.75f);
            Spinrate = GameUtil.NormalizeVelocity(Spinrate * forces, MathHelper.Pi);
        }

        public override void Push(Quaternion forces)
        {
            List<Asteroid> active = GetActiveCluster();
            if (active.Count == 0)
                return;

            // The middle live part takes the contact damage. With 5 live parts, index 2 is hit.
            int index = active.Count >> 1;
            active[index].ApplyDamage(null, 1, BulletManager.WeaponType.CONTACT);
            ApplyAvoidanceForces(forces);
        }

        public override void AddAvoidanceVector(Vector3 entity, float avoidanceRadius, ref Vector3 result)
        {
            foreach (Asteroid a in cluster)
            {
                a.AddAvoidanceVector(entity, avoidanceRadius, ref result);
            }
        }

        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            base.Draw(instancedModelBatch);

            foreach (Asteroid a in cluster)
            {
                a.Draw(instancedModelBatch);
            }
        }

        public override void LoadContent()
        {
            base.LoadContent();

            cluster.Clear();
            for (int i = 0; i < CLUSTERCOUNT; i++)
            {
                // Parts are allocated with the second flag set, and Parent is set before any
                // physics runs. Asteroid.UpdatePhysics then copies the cluster instead of moving
                // the part on its own.
                Asteroid a = SpawnPattern.SpawnPatternEvent.AllocEntity(typeof(Asteroid), true) as Asteroid;
                a.Parent = this;
                a.LoadModel("Models/Rocks/BoulderCluster/" + i.ToString());
                cluster.Add(a);
            }

            UpdateLocalBounds();
        }

        public override void PrepareToDrop()
        {
            // The wait before dropping grows with size but is at least 1 s. Radius 300 gives 2 s;
            // radius 90 gives 1 s.
            WaitToDropTime = Math.Max(1, Bounds.Radius / 150.0f);
            PrepareToDrop(ENTITY_SPAWNHEIGHT, WaitToDropTime, 0.25f);
        }

        public override void PrepareToDrop(float spawnheight, float wait, float dropspeed)
        {
            // The base call sets OrbitalHeight, WaitToDropTime and DropSpeed first. The parts then
            // copy those values, so the cluster drops as one piece.
            base.PrepareToDrop(spawnheight, wait, dropspeed);

            foreach (Asteroid a in cluster)
            {
                a.PrepareToDrop(OrbitalHeight, WaitToDropTime, DropSpeed);
            }
        }

        public override void Spawn(Quaternion origin)
        {
            base.Spawn(origin);

            Spinrate = GameUtil.GetRandomVelocity(MathHelper.Pi);
            checkAvoidanceTimer = 0;

            // One scale is shared by all parts so their models still fit together.
            // UpdateLocalBounds depends on this when it reads only cluster[0].VarianceTransform.
            Matrix scaleTransform = GameUtil.GetRandomScaleTransform(0.75f, 1.5f);
            foreach (Asteroid a in cluster)
            {
                a.Spawn(Origin);
                // This replaces the 2 health that Asteroid.Spawn sets.
                a.Health = 5;
                a.VarianceTransform = scaleTransform;
                a.UpdateLocalBounds();
            }

            UpdateLocalBounds();

            Velocity = GameUtil.GetRandomVelocity(ASTEROID_MOVESPEED);
        }

        public void UpdateLocalBounds()
        {
            // FindIndex returns -1 when no part is alive. Max turns that into 0, so the box of
            // part 0 is still used. The cluster must hold at least one part, which LoadContent
            // gives.
            int first = Math.Max(cluster.FindIndex(a => !a.DeleteEntity), 0);
            BoundingBox bBounds = cluster[first].Model.GetBoundingBox();

            for (int i = first + 1; i < cluster.Count; i++)
            {
                if (cluster[i].DeleteEntity == false)
                {
                    BoundingBox temp = cluster[i].Model.GetBoundingBox();
                    bBounds = BoundingBox.CreateMerged(bBounds, temp);
                }
            }

            // cluster[0]'s scale stands for all parts, because Spawn gives every part the same
            // matrix.
            bBounds.Min = Vector3.Transform(bBounds.Min, cluster[0].VarianceTransform);
            bBounds.Max = Vector3.Transform(bBounds.Max, cluster[0].VarianceTransform);

            Bounds = BoundingSphere.CreateFromBoundingBox(bBounds);
        }

        public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            int before = GetActiveClusterCount();
            // The same damage reaches every part, so one hit can kill several parts.
            for (int i = cluster.Count - 1; i >= 0; i--)            
            {
                cluster[i].ApplyDamage(attacker, ammount, type);
            }

            /// If the whole cluster has died to this damage, then grant
            /// points to the player
            int after = GetActiveClusterCount();
            // The 100 point bonus needs all parts alive before the hit and none after it, so it is
            // paid only when a single hit destroys a whole cluster.
            if (before == cluster.Count && after == 0)
            {
                string text = "+" + 100.ToString() + "xp";

                RenderManager.AddWorldText(text, Color.OldLace, LinearOrigin,
                    0, 1.5f, 0.25f, 0);

                SpawnKillPoints(attacker, Origin,
                    100, type,
                    Player.PointType.TYPE_ASTEROID_CLUSTER);
            }
        }

        public override bool AddImpactEffect(Vector3 origin, Matrix transform)
        {
            Particle3D.ParticleManager.AddDebrisEffect(origin, transform);
            return true;
        }

        float checkAvoidanceTimer;
        public override void UpdatePhysics(float frametime)
        {
            Quaternion rotation = Quaternion.Lerp(Quaternion.Identity, Spinrate, frametime / (1.0f / 60.0f));
            Orientation = Quaternion.Multiply(Orientation, rotation);

            checkAvoidanceTimer = Math.Max(0, checkAvoidanceTimer - frametime);

            // Avoidance runs only while CanUpdatePhysics is false. The checks happen once per
            // ENTITY_HITFADETIME.
            if (IsInteractable == true && CanUpdatePhysics == false)
            {
                /// Calculate Collision Avoidance.
                if (checkAvoidanceTimer <= 0)
                {
                    Quaternion avoidanceQuaternion = Quaternion.Identity;
                    if (GameUtil.GetSteeringAngle(null, this, Bounds.Radius, 0.001f, ref avoidanceQuaternion) == true)
                    {
                        // The debris point is the cluster's Origin rotated back by the steering
                        // rotation. It is turned into a 3D position and an orientation for the
                        // effect.
                        Quaternion relativeForces = Origin * Quaternion.Inverse(avoidanceQuaternion);
                        Vector3 outsideTangent = GameUtil.GetLinearOrigin(relativeForces);
                        Matrix outsideMatrix = Matrix.CreateFromQuaternion(relativeForces);
                        AddImpactEffect(outsideTangent, outsideMatrix);

                        ApplyAvoidanceForces(avoidanceQuaternion);
                    }

                    checkAvoidanceTimer = ENTITY_HITFADETIME;
                }
            }

            // The cluster moves before its parts, so the parts copy this frame's position and not
            // the last frame's.
            base.UpdatePhysics(frametime);

            foreach (Asteroid a in cluster)
            {
                a.UpdatePhysics(frametime);
            }
        }

        public override void Think(float frametime)
        {
            base.Think(frametime);

            foreach (Asteroid a in cluster)
            {
                a.Think(frametime);
            }
        }


    }
}
