/*
 * Draws an entity through an instanced model batch, fading it in as it comes down: LoadModel keeps
 * the loaded model and its bounds, and Draw skips deleted or off-camera entities.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ContentAssembly;
using RenderUtil;

namespace ShooterGame
{
	/// <summary>
	/// Entities that use an InstancedModel to draw.
	/// </summary>
	public class InstancedEntity: Entity
	{
		protected InstancedModel model;
		public InstancedModel Model
		{
			get {
				return model;
			}
		}

		public override bool LoadModel (string name) {
			try
			    {
				model = ThreadSafeContentManager.LoadContent<InstancedModel>(name);
				model.Initialize(Globals.GraphicDevice);
				Bounds = NonScaledBoundings = model.Bounds;
			}
			catch(Exception)
			{
				model = null;
			}
			return model != null;
		}

		public override void Draw (InstancedModelBatch instancedModelBatch) 
		{
			if (DeleteEntity)
				return;
			base.Draw(instancedModelBatch);

			if (!GameUtil.IsVisible (AbsBounds, Globals.Camera))
				return;

			if (model != null)
			{
				// Example: OrbitalHeight at half of ENTITY_SPAWNHEIGHT with AlphaFactor 1 gives
				// alpha 0.5; at or above the spawn height nothing is drawn.
				float alpha = 1.0f - OrbitalHeight / ENTITY_SPAWNHEIGHT;
				alpha *= AlphaFactor;
				if (alpha > 0)
				{
					instancedModelBatch.Draw(model, Transform, alpha, new Vector3(lastHitTime/ENTITY_HITFADETIME));
				}
			}
		}
	}
}
