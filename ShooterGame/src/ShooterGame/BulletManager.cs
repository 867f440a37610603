/*
 * Pools and updates projectiles. AllocBullet moves a projectile from the free list to the spawned
 * list. Each Update advances every spawned bullet's physics and lifetime, either serially or split
 * into index ranges across JobQueue threads, then returns bullets flagged DeleteEntity to the free
 * list and rebuilds a collision grid from the survivors. Enemy bullets test only the local player
 * and count near misses, while player bullets test other entities. Initialize must run before
 * Restart, Update or BoundingSphereIntersects, because it creates the grid and the job blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContentAssembly;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Threading;

namespace ShooterGame
{
    public class BulletManager
    {
        /// <summary>
        /// Values below MAX_WEAPON_TYPES index weaponModelNames. CONTACT and BOMB sit past it, so
        /// they have no model name and are not preloaded.
        /// </summary>
        public enum WeaponType
        {
            PLASMAGUN = 0,
            OVERCLOCK_PLASMAGUN,
            ENEMY_PLASMAGUN,

            MAX_WEAPON_TYPES,

            CONTACT = 4,
            BOMB,
        }
        /// <summary>
        /// Caps live bullets for CanAIAllocBullet, and also bounds how many entities one grid query
        /// returns.
        /// </summary>
        const int MAX_AI_BULLETS = 500;

        public class Projectile : InstancedEntity
        {
            public Quaternion Spinrate;
            public int Damage;
            bool GrazedPlayer;
            WeaponType weaponType;

            public WeaponType Type
            {
                set
                {
                    weaponType = value;
                    // Spawn resets Bounds to a 25-unit sphere, so Type must be set after Spawn for
                    // the model's bounds to stay.
                    model = GetProjectileModel(weaponType);

                    absBounds.Radius = model.Bounds.Radius;
                    Bounds = model.Bounds;
                }

                get { return weaponType; }
            }

            public override void PrepareToDrop()
            {
                PrepareToDrop(0, 0, 1);
            }

            public override void Spawn(Quaternion origin)
            {
                // Resets per-life state, because pooled projectiles keep their fields from their
                // previous use.
                base.Spawn(origin);
                GrazedPlayer = false;
                Bounds = NonScaledBoundings = new BoundingSphere(Vector3.Zero, 25);
                absBounds = new BoundingSphere(Vector3.Zero, 25);
                Spinrate = Quaternion.Identity;
                Damage = 1;
            }

            public override Entity BoundingSphereIntersects(Vector3 Origin, float Radius, Entity skipEntity)
            {
                return BoundingSphereIntersects(Origin, Radius, skipEntity, false);
            }

            public override void UpdatePhysics(float frametime)
            {
                if (DeleteEntity)
                    return;

                Entity entity;
                // Scales the per-frame spin by the real frame length: a frametime equal to
                // GameUtil.FRAMETIME applies the full Spinrate, and half of it lerps halfway from
                // identity.
                Quaternion tOrientation = Quaternion.Lerp(Quaternion.Identity, Spinrate, frametime / GameUtil.FRAMETIME);
                Orientation = Quaternion.Multiply(Orientation, tOrientation);
                base.UpdatePhysics(frametime);// update bounds

                //check intersection
                if (Team != EntityTeam.TEAM_PLAYER)// AIs can hurt the player
                {
                    Player localPlayer = Program.game.LocalPlayer;
                    if (localPlayer.IsInteractable)
                    {
                        // Radius 0 makes this a point test at the bullet's center. The graze test
                        // below uses four times the bullet's radius, for example 100 for a 25-unit
                        // bullet.
                        entity = localPlayer.Intersects(AbsBounds.Center, 0);
                        if (entity != null)
                        {
                            entity.ApplyDamage(this, Damage, Type);
                            DeleteEntity = true;
                        }
                        else if (!GrazedPlayer)
                        {
                            if (localPlayer.Intersects(AbsBounds.Center, AbsBounds.Radius * 4) != null)
                            {
                                // Interlocked because physics may run on several worker threads at
                                // once. lastHitTime then drives the tint blend in Draw, and
                                // GrazedPlayer keeps the count to one per spawn.
                                System.Threading.Interlocked.Increment(ref Program.game.GameSave.GameData.bulletsDodged);
                                lastHitTime = 0.4f;
                                GrazedPlayer = true;
                            }
                        }
                    }
                }
                else
                {
                    // Passing Owner as the skip entity means a player bullet never reports a hit
                    // on its own owner.
                    entity = BoundingSphereIntersects(AbsBounds.Center, AbsBounds.Radius, Owner);
                    if (entity != null)
                    {
                        entity.ApplyDamage(this, Damage, Type);
                        DeleteEntity = true;
                    }
                }
            }

            public override void Think(float frametime)
            {
                base.Think(frametime);

                // Health works as a lifetime consumed at 1000 per second, so a Health of 2000
                // expires after 2 seconds.
                Health -= (int)(frametime * 1000);
                if (Health <= 0)
                    DeleteEntity = true;
            }

            public override void Draw(InstancedModelBatch instancedModelBatch)
            {
                // Bullets at 1000 Health or less draw at scale 1.0, and above that they grow; for
                // example, 3000 gives 2.0.
                float scaleMatrix = (System.Math.Max(Health / 1000f, 1) * 0.5f + 0.5f);
                float blendAmount = System.Math.Min(1.0f, lastHitTime / ENTITY_HITFADETIME);
                instancedModelBatch.Draw(model, Transform, scaleMatrix, new Vector3(blendAmount));
            }
        }

        /// <summary>
        /// Live bullets, and the pool they are recycled into.
        /// </summary>
        static List<Projectile> spawnedBullets = new List<Projectile>();
        static List<Projectile> freeBullets = new List<Projectile>();

        static string[] weaponModelNames =
        {
            "Models/Projectiles/BluePlasma",//PLASMAGUN
            "Models/Projectiles/RedPlasma",//OVERCLOCK_PLASMAGUN
            "Models/Projectiles/PinkBullet",//ENEMY_PLASMAGUN
        };

        /// <summary>
        /// Updates one index range of SpawnedBullets on a worker thread. Blocks are reused every
        /// frame, and Update gives them non-overlapping ranges, so no bullet is updated twice.
        /// </summary>
        class ProjectileThreadBlock : ITask
        {
            #region ITask Members

            public int Start { get; set; }

            public int Count { get; set; }

            public float Frametime { get; set; }

            #endregion

            void ITask.Process()
            {
                int end = Count + Start;
                int i = end - 1;
                for (; i >= Start; i--)
                {
                    SpawnedBullets[i].UpdatePhysics(Frametime);
                    SpawnedBullets[i].Think(Frametime);
                }
            }

            public ProjectileThreadBlock() { }
        }

        static ProjectileThreadBlock[] entityThreadBlocks;
        static Collision.CollisionGrid collisionGrid;

        internal static List<Projectile> SpawnedBullets { get { return spawnedBullets; } }
        internal static List<Projectile> FreeBullets { get { return freeBullets; } }
        internal static Collision.CollisionGrid Grid { get { return collisionGrid; } }

        private BulletManager() { }

        public static void Initialize()
        {
            spawnedBullets = new List<Projectile>();
            freeBullets = new List<Projectile>();
            collisionGrid = new Collision.CollisionGrid();
            // The grid spans a cube from -2500 to 2500 on each axis.
            collisionGrid.Initialize(new BoundingBox(new Vector3(-2500), new Vector3(2500)), 9);

            // Preloads and prepares only the model-backed weapon types, with culling turned off.
            for (int i = 0; i < (int)WeaponType.MAX_WEAPON_TYPES; i++)
            {
                InstancedModel tModel = ThreadSafeContentManager.LoadContent<InstancedModel>(weaponModelNames[i]);
                tModel.Initialize(Globals.GraphicDevice);
                tModel.SetRenderState("EnableCulling", false);
            }

            // Update queues at most ThreadCount * 2 of these blocks per frame.
            entityThreadBlocks = new ProjectileThreadBlock[Threading.JobQueue.Instance.ThreadCount * 4];

            for (int i = 0; i < entityThreadBlocks.Length; i++)
                entityThreadBlocks[i] = new ProjectileThreadBlock();
        }

        public static void Restart()
        {
            spawnedBullets = new List<Projectile>();

            // Prefills the pool with GameSpawn.MAX_AISPAWNS fresh projectiles, the capacity set
            // here, and empties the grid.
            freeBullets = new List<Projectile>(GameSpawn.MAX_AISPAWNS);
            collisionGrid.FlushGrid();
            for (int i = 0; i < freeBullets.Capacity; i++)
                freeBullets.Add(new Projectile());
        }

        public static InstancedModel GetProjectileModel(WeaponType type)
        {
            string modelName = weaponModelNames[(int)type];

            return ThreadSafeContentManager.LoadContent<InstancedModel>(modelName);
        }

        /// <summary>
        /// AllocBullet never checks this cap, so it limits only the callers that read it.
        /// </summary>
        public static bool CanAIAllocBullet
        {
            get { return spawnedBullets.Count < BulletManager.MAX_AI_BULLETS; }
        }

        public static Projectile AllocBullet()
        {
            Projectile result;

            // The lock stops concurrent callers from popping the same pooled bullet, and the add
            // to the spawned list happens under the same lock.
            lock (freeBullets)
            {
                if (freeBullets.Count != 0)
                {
                    result = freeBullets[freeBullets.Count - 1]; // inefficient but w/e
                    freeBullets.RemoveAt(freeBullets.Count - 1);
                }
                else
                {
                    // An empty pool grows the total number of projectiles instead of failing.
                    result = new Projectile();
                }

                // Only the delete flag is reset here; the other fields keep their old values until
                // Spawn resets them.
                result.DeleteEntity = false;

                spawnedBullets.Add(result);
            }

            return result;
        }

        public static Entity BoundingSphereIntersects(Vector3 Origin, float Radius, Entity skipEntity)
        {
            Entity result;
            Vector3 extruder = Vector3.One * Radius;
            // Queries the grid with the box enclosing the sphere, taking up to MAX_AI_BULLETS
            // candidates, then runs the exact sphere test on them.
            Collision.CollisionGrid.CollisionResult e = collisionGrid.QueryEntities(
                new BoundingBox(Origin - extruder, Origin + extruder), MAX_AI_BULLETS);

            result = GameUtil.GetFirstIntersection(e.Data, Origin, Radius, skipEntity, false);

            // Released only after the result has been read from its data.
            e.Release();
            return result;
        }

        public static void Update()
        {
            float frameTime = Globals.FrameTime;
            if (JobQueue.Instance.ThreadCount <= 1)
            {
                // bullets
                foreach (Projectile projectile in spawnedBullets)
                {
                    projectile.UpdatePhysics(frameTime);
                    projectile.Think(frameTime);
                }
            }
            else
            {
                // each thread has up to four jobs... should be enough for any system
                // extras are just no-ops

                // assign jobs to them for entities
                int chunkCount = Threading.JobQueue.Instance.ThreadCount * 2;
                // Example: 4 threads give 8 chunks, and 50 bullets give a chunkSize of 6, so seven
                // chunks get 6 and the last gets 50 - 42 = 8. With fewer bullets than chunks,
                // chunkSize is 0 and the last chunk takes them all.
                int chunkSize = spawnedBullets.Count / chunkCount;

                for (int c = 0, i = 0, size = chunkSize; c < chunkCount; c++)
                {
                    if (c + 1 == chunkCount) // last one gets oddly sized (or maybe empty)
                        size = spawnedBullets.Count - (chunkSize * (chunkCount - 1));

                    if (size > 0)
                    {
                        entityThreadBlocks[c].Start = i;
                        entityThreadBlocks[c].Count = size;
                        entityThreadBlocks[c].Frametime = frameTime;

                        // Jobs are only queued here; WaitForThreads below must follow before the
                        // lists are changed.
                        JobQueue.Instance.QueueAsyncTaskNoTrigger(entityThreadBlocks[c]);
                    }

                    i += size;
                }

                JobQueue.Instance.WaitForThreads();
            }

            {
                // Recycling runs after all physics has finished, so no worker sees the list shrink
                // during its range.
                for (int i = spawnedBullets.Count - 1; i >= 0; i--)
                {
                    Projectile p = spawnedBullets[i];
                    if (p.DeleteEntity)
                    {
                        SpawnedBullets.Remove(p);
                        FreeBullets.Add(p);
                    }
                }

                // The grid is rebuilt from scratch each frame, so until the next Update it holds
                // positions as of the end of this one.
                collisionGrid.ClearGrid();
                foreach (Projectile proj in spawnedBullets)
                {
                    collisionGrid.SubmitEntity(proj);
                }
            }
        }

        public static void Draw(InstancedModelBatch instancedModelBatch)
        {
            foreach (Projectile bullet in spawnedBullets)
            {
                bullet.Draw(instancedModelBatch);
            }
        }
    }
}
