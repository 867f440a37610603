/*
 * Drives a snake-shaped enemy: a head handled by the chase AI base class, followed by a chain of
 * body segments. In UpdatePhysics, each segment is pulled toward the one in front of it.
 * UpdateBounds then merges every segment sphere into the entity's bounds. Intersects, avoidance
 * and Draw all read the same tail array. Spawn must run before any update, because it places every
 * segment at the head.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using ContentAssembly;
using FileIO;
using Particle3D;

namespace ShooterGame
{
	/// <summary>
	/// Snake boss sentry. The tail segments each follow the segment
	/// in front of them.
	/// </summary>
	public class AISnake : AIChase
	{
		/// <summary>
		/// Number of body segments. Segment scale goes linearly from 1.0 at index 0 to 0.5 at the
		/// last index, so with 8 nodes node 7 draws at half size.
		/// </summary>
		public const int MAX_TAILNODES = 8;

		InstancedModel body;
		/// <summary>
		/// Per-segment world transform plus a world-space sphere whose center is the body model's
		/// bounds center under that transform.
		/// </summary>
		struct tailNode_t
		{
			public Matrix transform;
			public BoundingSphere absbounds;
		};
		tailNode_t[] tail;

		public AISnake()
			: base()
		{
			LoadModel("Models/Characters/Snake_Head");
			body = ThreadSafeContentManager.LoadContent<InstancedModel>("Models/Characters/Snake_Body");
			body.Initialize(Globals.GraphicDevice);

			tail = new tailNode_t[MAX_TAILNODES];
			for (int i = 0; i < tail.Length; i++)
			{
				tail[i] = new tailNode_t();
			}
		}
		public override void Spawn(Quaternion origin)
		{
			base.Spawn(origin);
			TargetTime = 0.0f;
			TargetEnemy = null;
			Health = 4;
			AvoidanceRadius = this.Bounds.Radius * 4.0f;
			VelocityBlendRate = 2.0f;
			
			// Distance of the body model's bounds center from its own origin, added to every
			// segment radius.
			float zOffset = body.Bounds.Center.Length();
			Matrix m = Transform;
			// All segments start stacked on the head transform and spread out as UpdateTailSegment
			// drags them behind.
			for (int i = 0; i < tail.Length; i++)
			{
				float scale = MathHelper.Lerp(1.0f, 0.5f, (float)i / (float)(tail.Length - 1));
				tail[i].transform = m;
				tail[i].absbounds.Center = Vector3.Transform(body.Bounds.Center, m);
				tail[i].absbounds.Radius = body.Bounds.Radius * scale + zOffset;
			}
		}
		public override void Killed(Entity attacker, BulletManager.WeaponType type)
		{
			Matrix killtransform = GameUtil.MakeEntityTransform(Quaternion.Identity, this.Origin, OrbitalHeight);
			AddMechExplosionEffect(killtransform.Translation, killtransform, type);

			// Explodes every second segment from the end: indexes 7, 5, 3, 1 with eight nodes.
			for (int i = tail.Length - 1; i > 0; i -= 2)
			{
				AddMechExplosionEffect(tail[i].absbounds.Center, tail[i].transform, BulletManager.WeaponType.BOMB);
			}
			SpawnKillPoints(attacker, Origin, 10, type, Player.PointType.TYPE_ENEMY_HUNTER);
			base.Killed(attacker, type);
		}
		public override bool AddImpactEffect(Vector3 origin, Matrix transform)
		{
			ParticleManager.AddImpactEffect(origin, transform);
			return true;
		}

		private BoundingSphere HeadBounds
		{
			get
			{
				Vector3 center = Vector3.Transform(this.Bounds.Center, Transform);
				return new BoundingSphere(center, this.Bounds.Radius);
			}
		}
		public override Entity Intersects(Vector3 Center, float Radius)
		{
			// The base test against the merged absBounds acts as a coarse filter before the head
			// and segment spheres are checked.
			if (base.Intersects(Center, Radius) != null)
			{
				// Check head sphere first
				if (GameUtil.Intersects(HeadBounds, Center, Radius))
				{
					return this;
				}
				// Check body
				for (int i = tail.Length - 1; i >= 0; i--)
				{
					if (GameUtil.Intersects(tail[i].absbounds, Center, Radius))
					{
						return this;
					}
				}
			}
			return null;
		}
		public override void ApplyDamage(Entity attacker, int ammount, BulletManager.WeaponType type)
		{	
			//make sure its not too far away
			BoundingSphere hb = HeadBounds;
			// Weapon types ordered after ENEMY_PLASMAGUN always damage. Other types only damage
			// when the attacker's bounds touch the head sphere; otherwise only an impact effect
			// plays.
			if(type>BulletManager.WeaponType.ENEMY_PLASMAGUN || hb.Intersects(attacker.AbsBounds))
			{
				base.ApplyDamage(attacker, ammount, type);
			}
			else
			{
				AddImpactEffect(attacker.AbsBounds.Center, Transform);						
			}			
		
		}
		#region AI
		public override void ApplyAvoidanceForces(Quaternion forces)
		{
			// Moves 75% of the way toward the avoidance forces each call.
			Velocity = Quaternion.Lerp(Velocity, forces, 0.75f);
		}
		public override void AddAvoidanceVector(Vector3 entity, float avoidanceRadius, ref Vector3 result)
		{
			GameUtil.AddAvoidanceVector(entity, avoidanceRadius, this.LinearOrigin, this.Bounds.Radius, ref result);
			for (int i = tail.Length - 1; i >= 0; i--)
			{
				GameUtil.AddAvoidanceVector(entity, avoidanceRadius, tail[i].transform.Translation, tail[i].absbounds.Radius, ref result);
			}
		}
		#endregion

		#region Update / Draw / Misc
		/// <summary>
		/// Only moves the node when its sphere no longer touches the parent's. It then shifts the
		/// node half the gap toward the parent. Example: parent radius 10, node radius 8, distance
		/// 30 gives a gap of 12, so the node moves 6.
		/// </summary>
		private void UpdateTailSegment(ref tailNode_t node, Vector3 parentOrigin, float parentRadius)
		{
			Vector3 diff = parentOrigin - node.absbounds.Center;
			float diffLengthSq = diff.LengthSquared();
			float radiusDist = parentRadius + node.absbounds.Radius;
			radiusDist *= radiusDist;
			if ((diffLengthSq > 0.0f) && (diffLengthSq > radiusDist))
			{
				diffLengthSq = (float)Math.Sqrt(diffLengthSq);
				radiusDist = (float)Math.Sqrt(radiusDist);
				Vector3 dir = diff / diffLengthSq;
				// The node faces away from the parent, with up taken from its position's direction
				// from the world origin.
				node.transform = Matrix.CreateWorld(node.transform.Translation + dir * ((diffLengthSq - radiusDist) * 0.5f), -dir, Vector3.Normalize(node.transform.Translation));
				node.absbounds.Center = Vector3.Transform(body.Bounds.Center, node.transform);
			}
		}
		public override void UpdatePhysics(float frametime)
		{
			Matrix m = Transform;
			if (this.WaitToDropTime <= 0.0f)
			{
				// Runs back to front, so each node follows where its parent was before this
				// frame's update.
				for (int i = tail.Length - 1; i > 0; i--)
				{
					UpdateTailSegment(ref tail[i], tail[i - 1].absbounds.Center, tail[i - 1].absbounds.Radius);
				}
				UpdateTailSegment(ref tail[0], m.Translation, model.Bounds.Radius);
			}
			if (this.CanUpdatePhysics)
			{
				// Spins the head about Y by -2π times (spawnTime + timeElapsed), one full turn per
				// unit of that time.
				float sinArg = spawnTime + timeElapsed;
				sinArg *= (MathHelper.Pi * -2.0f);
				this.Orientation = GameUtil.GetLocalOrientation(Vector3.Transform(-Vector3.UnitZ, this.Velocity));
				this.Orientation *= Quaternion.CreateFromAxisAngle(Vector3.UnitY, sinArg);
			}
			else
			{
				this.Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.PiOver2);
			}
			base.UpdatePhysics(frametime);
		}
		public override void UpdateBounds()
		{
			// Head sphere merged with all segment spheres, which is the coarse bound Intersects
			// relies on.
			this.absBounds.Center = Vector3.Transform(model.Bounds.Center, Transform);
			this.absBounds.Radius = model.Bounds.Radius;
			for (int i = 0; i < tail.Length; i++)
			{
				this.absBounds = BoundingSphere.CreateMerged(absBounds, tail[i].absbounds);
			}
		}
		public override void Draw(InstancedModelBatch instancedModelBatch)
		{
			if (!GameUtil.IsVisible(this.AbsBounds, Globals.Camera))
			{
				return;
			}

			base.Draw(instancedModelBatch);

			Quaternion inverseLandscapeTransform = Quaternion.Inverse(Origin); // precalc
			float scale, lude;
			Vector3 hitfade = new Vector3(lastHitTime / ENTITY_HITFADETIME);

			for (int i = 0; i < tail.Length; i++)
			{
				// Compute the luminance
				lude = -(Vector3.Transform(tail[i].absbounds.Center, inverseLandscapeTransform).Z);
				// Brightness falls with depth below the origin frame: depth 2500 gives 1.0, and
				// each further ENTITY_SPAWNHEIGHT lowers it by 1.
				lude = 1.0f - ((lude - 2500.0f) / ENTITY_SPAWNHEIGHT);
			
				scale = MathHelper.Lerp(1.0f, 0.5f, (float)i / (float)(tail.Length - 1));
				instancedModelBatch.Draw(body, Matrix.CreateScale(scale) * tail[i].transform, lude, hitfade);   
			}
		}
		#endregion
	}
}
