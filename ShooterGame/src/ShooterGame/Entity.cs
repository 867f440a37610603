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
using ContentAssembly;
using ShooterGame;
using Collision;
using Particle3D;
using GameScript;
using SpawnPattern;

/// <summary>
/// An entity is the base class for all in-game objects.  2 physical dimensional bounding 
/// spheres are kept with each entity that represents a broad-phase test, and a narrow test.  
/// The visual transform calulated for the entity is specifically considered a 
/// translation in 3 dimension space from the origin.
/// </summary>
namespace ShooterGame
{
    public class Entity : IComparable
    {
        //----------------------------------------------------------------------------------------
        // MEMBERS
        //----------------------------------------------------------------------------------------
        public const float ENTITY_SPAWNHEIGHT = 2000.0f;
        public const float ENTITY_HITFADETIME = 0.1f;

        //entity control        
        protected int DamageTaken;
        protected float lastHitTime;
        protected float spawnTime;
        protected float timeElapsed;
        private static int unique_entity_id;
        
        //spawn coordinate and movement data
        public int EntityNumber { get; set; }
        public int Health { get; set; }
        public float AlphaFactor { get; set; }
        public Quaternion Orientation;
        public Quaternion Origin { get; set; }
        public Quaternion Velocity { get; set; }
        public BoundingSphere AbsBounds { get { return absBounds; } }
        public BoundingSphere NonScaledBoundings { get; protected set; }  //may be used for collision detection
        public BoundingSphere Bounds { get; set; } //bounding box for model
        public float WaitToDropTime { get; set; }
        public float OrbitalHeight { get; set; }
        public float DropSpeed { get; set; }
                
        //entity hierarchy
        public Entity Parent { get; set; }
        public Entity Owner { get; set; }
        public EntityTeam Team { get; set; }
        public bool DeleteEntity { get; set; }      //entity is scheduled for deletion

        public bool IsBoss
        {
            get
            {
                if (this is AIBoss) { return true; }
                else if (Parent != null && Parent.IsBoss) { return true; }
                return false;
            }
        }

        public virtual bool CanUpdatePhysics
        {
            get
            {
                return (!DeleteEntity && OrbitalHeight <= 0);
            }
        }

        public virtual bool IsInteractable
        {
            get
            {
                return (!DeleteEntity && OrbitalHeight <= Bounds.Radius);
            }
        }

        //Common math values
        protected List<BoundingSphere> SphereCollection;
        protected BoundingSphere absBounds;
        public virtual Matrix Transform
        {
            get
            {
                return GameUtil.MakeEntityTransform(Orientation, Origin, OrbitalHeight);
            }
        }

        public virtual Vector3 LinearOrigin
        {
            get
            {
                return GameUtil.GetLinearOrigin(Origin);
            }
        }

        public Entity()
        {
            this.Team = EntityTeam.TEAM_ENEMY;
            this.EntityNumber = unique_entity_id++;

            absBounds = new BoundingSphere(Vector3.Zero, 50.0f);
            Bounds = new BoundingSphere(Vector3.Zero, 50.0f);
            NonScaledBoundings = Bounds;
            AlphaFactor = 1.0f;
        }               

        //called when a child entity of this entity has been killed
        public virtual void OnChildKilled(Entity attacker, Entity child, BulletManager.WeaponType type)
        {            
        }

        //called when a child entity of this entity has been damaged
        public virtual void OnChildDamaged(Entity attacker, Entity child, BulletManager.WeaponType type)
        {            
        }

        //our IComparable interface
        int IComparable.CompareTo(object obj)
        {
            if (obj == null || !(obj is Entity))
            {
                throw new ArgumentException("invalid type match.  Input is not an Entity");
            }
            return (this.EntityNumber - ((Entity)obj).EntityNumber);       
        }

        //loads a entity from the Bin directory
        //name: the name of the entity to try and load from the Bin directory
        //returns: true if the model was loaded, false otherwise
        public virtual bool LoadModel(String name)
        {
            return false;
        }
        
        //loads graphical resources for the given entity
        public virtual void LoadContent()
        {
        }

        //when dropping in playing space, it falls from the sky so it can get deployed
        //this method sets the default values for dropping
        public virtual void PrepareToDrop()
        {
            PrepareToDrop(ENTITY_SPAWNHEIGHT, 1.0f, 1.0f);
        }

        //drop the entity from the sky in the map!
        //spawnheight: how far above the normal spawnheight should the entity drop from?
        //wait: how long should we wait when dropping before actually dropping?
        //dropspeed: how fast to drop the entity between 0 and 1?
        public virtual void PrepareToDrop(float spawnheight, float wait, float dropspeed)
        {
            OrbitalHeight = spawnheight;
            WaitToDropTime = wait;
            DropSpeed = dropspeed;
        }

        //spawns the entity into the game world at the given origin
        //origin: the origin to spawn the entity
        public virtual void Spawn(Quaternion origin)
        {
            Origin = origin;
            spawnTime = Globals.TotalGameTime;

            lastHitTime = 0.0f;
            timeElapsed = 0.0f;
            Owner = null;
            Orientation = Quaternion.Identity;
            DeleteEntity = false;
            Health = 0;
            DamageTaken = 0;
            Velocity = Quaternion.Identity;
            AlphaFactor = 1.0f;            
        }

        //NarrowPhaseCollision testing which checks if an entity is intersecting with a given sphere
        //Center: the center of the sphere we pst in
        //Radius: the radius of the sphere we pass in
        //returns: The entity of the intersection or null for no intersection
        public virtual Entity Intersects(Vector3 Center, float Radius)
        {
            if (GameUtil.Intersects(AbsBounds.Center, AbsBounds.Radius, Center, Radius))
            {
                if (SphereCollection != null && SphereCollection.Count > 0)
                {
                    Matrix transform = Transform;
                    foreach (BoundingSphere sphere in SphereCollection)
                    {
                        BoundingSphere bs = sphere.Transform(transform);
                        if (GameUtil.Intersects(bs.Center, bs.Radius, Center, Radius))
                        {
                            return this;
                        }
                    }
                }
                else
                {
                    return this;
                }
            }

            return null;
        }

        //queries all objects around the current
        public CollisionGrid.CollisionResult QueryObstacles(BoundingSphere A)
        {
            return QueryObstacles(A.Center, A.Radius, GameSpawn.MAX_AISPAWNS);
        }

        public CollisionGrid.CollisionResult QueryObstacles(Vector3 Origin, float Radius)
        {
            return QueryObstacles(Origin, Radius, GameSpawn.MAX_AISPAWNS);
        }

        //we use this for enemy owner check because we want ot skip bullets spawned by
        //an enemy so they don't destroy another enemy
        public virtual CollisionGrid.CollisionResult QueryObstacles(Vector3 Origin, float Radius, 
            int maxObstacles)
        {
            Vector3 interactRadius = Vector3.One * Radius;
            return Program.game.Grid.QueryEntities(new BoundingBox(Origin - interactRadius,
                Origin + interactRadius), maxObstacles);
        }

        //checks to see if a sphere defined by origin and radius is intersecting with any
        //entity
        //Origin: the origin of the sphere, *NOT ABS BOUNDS ORIGIN*
        //Radius: the radius of the sphere, *NOT ABS BOUNDS RADIUS*
        public virtual Entity BoundingSphereIntersects(Vector3 Origin, float Radius, Entity skipEntity)
        {
            return BoundingSphereIntersects(Origin, Radius, skipEntity, true);
        }

        public Entity BoundingSphereIntersects(Vector3 Origin, float Radius, Entity skipEntity, 
            bool friendlyFire)
        {
            CollisionGrid.CollisionResult list = QueryObstacles(Origin, Radius);
            Entity returnEntity = GameUtil.GetFirstIntersection(list.Data, 
                Origin, Radius, skipEntity, friendlyFire);
            list.Release();
            return returnEntity;
        }

        //pushes obstacles away from the current entity
        //pushRadius - the radius distance to push obstacles
        public void PushObstacles(float pushRadius)
        {
            Vector3 entityOrigin = LinearOrigin;
            CollisionGrid.CollisionResult list = QueryObstacles(entityOrigin, pushRadius);
            {
                for (int i = 0; i < list.Data.Count; i++)
                {
                    Entity entity = list.Data[i];
                    bool isAsteroid = ((entity is Asteroid) || (entity is AsteroidCluster));

                    if (entity != this && entity.IsInteractable)
                    {
                        if (isAsteroid && this.Origin != entity.Origin)
                        {
                            Vector3 avoidVec = Vector3.Zero;
                            entity.AddAvoidanceVector(entityOrigin, pushRadius, ref avoidVec);

                            avoidVec = Vector3.Transform(avoidVec, Quaternion.Inverse(entity.Origin));
                            avoidVec.Z = 0.0f;  //prevent from pushing back into the wall!
                            if (avoidVec != Vector3.Zero)
                            {
                                float maxForce = avoidVec.Length();
                                maxForce = Math.Max(maxForce, 2.0f);
                                float force = (maxForce * 0.5f) / 2500.0f;
                                avoidVec.Normalize();
                                force = Math.Min(Math.Max(force, 0.0f), MathHelper.PiOver2);
                                avoidVec *= force;
                                Quaternion pushVec = Quaternion.CreateFromYawPitchRoll(avoidVec.X,
                                    -avoidVec.Y, 0.0f);
                                entity.Push(pushVec);
                            }
                        }
                    }
                }
            }
            list.Release();
        }

        //used for applying physics based pushes to an entity.
        public virtual void Push(Quaternion forces)
        {
            Origin *= forces;
        }

        //returns a direction vector which pushes the target entity away from the current entity
        //entity: our target entity we wish to apply the dirVec to
        //avoidanceRadius: our current entity's radius
        //dirVec: our vector that we push away from the current entity
        public virtual void AddAvoidanceVector(Vector3 entity, float avoidanceRadius, ref Vector3 dirVec)
        {
            if (DeleteEntity) { return; }

            GameUtil.AddAvoidanceVector(entity, avoidanceRadius, LinearOrigin, AbsBounds.Radius, 
                ref dirVec);
        }

        //helper function used when an Entity has been destroyed to distribute points and condition
        //points to the player who killed it.
        //attacker: the entity who killed this entity -- the player
        //origin: where the entity was killed
        //points: accumlatd points from the given Entity
        //type: the type of weapon used to knock down the entity
        //pointType: the type of point to acquire if attacker is a player
        public void SpawnKillPoints(Entity attacker, Quaternion origin, int points, 
            BulletManager.WeaponType type, Player.PointType pointType)
        {
            if (type == BulletManager.WeaponType.BOMB)
            {
                //bombs don't grant many points to kill because they are precious
                points = points / 10;                
            }

            if (points > 0)
            {
                if (attacker != null && attacker.Owner != null) { attacker = attacker.Owner; }
                if (attacker != null && attacker is Player && attacker.Health > 0)
                {
                    AIPickupPoints pointsEntity =
                                      SpawnPatternEvent.AllocEntity(typeof(AIPickupPoints)) as
                                      AIPickupPoints;
                    pointsEntity.Spawn(origin);
                    pointsEntity.SetParameters(points, type, pointType);
                    Program.game.SpawnedEntities.Add(pointsEntity);
                }
            }
        }

        //this method is called when the entity has been determined to be destroyed
        //attacker: the entity who killed the current entity
        public virtual void Killed(Entity attacker, BulletManager.WeaponType type)
        {
            this.DeleteEntity = true;
            if (this.Parent != null) { Parent.OnChildKilled(attacker, this, type); }
        }

        //default value when the entity is damaged a particle is spawned to visually display
        //that the entity was hit.
        //origin: where the entity was damaged absolute value
        //transform: the transform of the entity
        //returns: true if the impact effect was added, false otherwise
        public virtual bool AddImpactEffect(Vector3 origin, Matrix transform)
        {           
            return false;                   
        }

        //adds an explosion effect at the given location, factoring in the size of the explosion.
        public bool AddExplosionEffect(Vector3 origin, Matrix transform, BulletManager.WeaponType type)
        {
            if (IsInteractable)
            {
                if (type == BulletManager.WeaponType.BOMB)
                {
                    ParticleManager.AddSimpleExplosion(origin, transform, 8, 0);
                }
                else
                {
                    ParticleManager.AddExplosion(origin, transform);
                }
            }

            return true;
        }

        public bool AddMechExplosionEffect(Vector3 origin, Matrix transform, BulletManager.WeaponType type)
        {
            if (IsInteractable)
            {
                if (type != BulletManager.WeaponType.BOMB)
                {
                    AudioManager.PlayCue("ShipExplode");
                }
                AddExplosionEffect(origin, transform, type);
            }

            return true;
        }
              
        //apply damage to the current entity
        //attacker: 
        //ammount: how much damage should we apply to the entity health
        //type: the type of weapon being used to apply damage with
        public virtual void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
        {
            if (DeleteEntity) { return; }
            lastHitTime = ENTITY_HITFADETIME;

            this.Health -= ammount;
            DamageTaken += ammount;            
            if (this.Parent != null) { Parent.OnChildDamaged(attacker, this, type); }

            if (this.Health <= 0)
            {
                Health = 0;
                this.Killed(attacker, type);
            }
            else
            {
                AddImpactEffect(AbsBounds.Center, Transform);
            }
        }

        //update the bounding volume for the current entity; calculated automatically 
        //this is important to do for culling checks
        public virtual void UpdateBounds()
        {
            absBounds.Center = Vector3.Transform(Bounds.Center, Transform);
            absBounds.Radius = Bounds.Radius;
          
            if (Parent != null && absBounds.Center != Vector3.Zero
                && CanUpdatePhysics)
            {
                absBounds.Center.Normalize();
                absBounds.Center *= 2500.0f;
            }
        }

        // Update the entity physics, calculating velocity/origin changes
        public virtual void UpdatePhysics(float frametime)
        {            
            if (DeleteEntity) { return; }
            timeElapsed += frametime;

            if (this.Parent != null)
            {
                this.Origin = this.Parent.Origin;
                this.Velocity = this.Parent.Velocity;
                this.Orientation = this.Parent.Orientation;   
                WaitToDropTime = Parent.WaitToDropTime;
                OrbitalHeight = Parent.OrbitalHeight;
                UpdateBounds();
            }
            else
            {
                Quaternion frameVelocity = Quaternion.Lerp(Quaternion.Identity, Velocity, frametime /
                    (1.0f / 60.0f));
                this.Origin = Quaternion.Multiply(this.Origin, frameVelocity);
                UpdateBounds();
            }
        }

        //generic think function, handles think with a given game frame time last frame
        //frametime: last frame time passed in, determines how slow a entity moves since
        //it is time based.
        public virtual void Think(float frametime)
        {
            if (DeleteEntity) { return; }            
            lastHitTime = Math.Max(lastHitTime - frametime, 0);
            WaitToDropTime = Math.Max(WaitToDropTime - frametime, 0);            
            if (WaitToDropTime <= 0 && OrbitalHeight > 0)
            {
                OrbitalHeight = Math.Max(OrbitalHeight - 
                        (frametime * ENTITY_SPAWNHEIGHT * DropSpeed), 0);
            }

            //if DamageTaken is not 0 out at the end, we don't want to accumulate damage
            if (this.DamageTaken > 0 && !DeleteEntity) { DamageTaken = 0; }
        }

        //This contained model only draws when we are dropping in from space
        //instancedModelBatch: the model batch instance
        public virtual void Draw(InstancedModelBatch instancedModelBatch)
        {
            if (Parent == null && OrbitalHeight > 0)
            {
                float factor = (float)((spawnTime + timeElapsed * 2.0f) % 1.0f);
                factor = (factor * Bounds.Radius / Globals.dropZoneModel.Bounds.Radius) + 1.0f;

                Matrix transform = GameUtil.MakeEntityTransform(Quaternion.Identity, Origin);
                transform = Matrix.CreateScale(factor) * transform;

                float alpha = OrbitalHeight / ENTITY_SPAWNHEIGHT;
                alpha = (alpha * 0.8f) + 0.2f;

                instancedModelBatch.Draw(Globals.dropZoneModel, transform, alpha,
                    Vector3.Zero);
            }
        }
    }
}
