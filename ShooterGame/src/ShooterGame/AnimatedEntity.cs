/*
 * Gives an entity an animated model: LoadModel loads it, starts the "Idle" animation, takes the
 * model's bounds as the entity's bounds and builds collision spheres from named meshes. Think
 * advances the animation with the entity's current Transform, and Draw fades the model in as it
 * descends from spawn height, with a brief glow after each hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Particle3D;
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

namespace ShooterGame
{
    public class AnimatedEntity : Entity
    {
        //----------------------------------------------------------------------------------------
        // MEMBERS
        //----------------------------------------------------------------------------------------       
        public AnimatedModel Model { get { return model; } }
        /// <summary>
        /// Created with the entity, so Model is never null, but its meshes exist only after
        /// LoadModel.
        /// </summary>
        private AnimatedModel model = new AnimatedModel();        

        //configure custom collision for this model from its named mesh parts
        public void RefinedCollisionModel()
        {
            // Spheres stay in model space; Entity.Intersects transforms them by Transform on each
            // test.
            SphereCollection = new List<BoundingSphere>();
            foreach (ModelMesh mesh in model.GetGraphicsModel().Meshes)
            {
                // "hit_surface" meshes give a detailed set of spheres, while "core" or "weakpoint"
                // meshes add only their single bounding sphere.
                if (mesh.Name.Contains("hit_surface"))
                {
                    SphereCollection.AddRange(Collision.SphereCollection.CreateFromModelMesh(
                        model.GetGraphicsModel(), mesh));
                }
                else if (mesh.Name.Contains("core") || 
                         mesh.Name.Contains("weakpoint"))
                {
                    SphereCollection.Add(mesh.BoundingSphere); 
                }
             }

            // An empty set is replaced with null so Entity.Intersects accepts any hit inside
            // AbsBounds instead of none.
            if (SphereCollection.Count <= 0) { SphereCollection = null; }
        }

        //loads a model from the model directory stored in the bin
        //name - model name and directory we want to load for the entity
        public override bool LoadModel(string name)
        {
            model.Load(name, Globals.GraphicDevice);
            model.StartAnim("Idle");
            // Both bound fields start equal to the unscaled model bounds.
            Bounds = NonScaledBoundings = model.GetModelBounds();
            RefinedCollisionModel();
            return true;
        }

        //generic method for starting an animation from an entity perspective
        //anim - the name of the animation we want to start
        public void StartAnim(string anim)
        {
            model.StartAnim(anim);
        }

        public override void Think(float frametime)
        {
            base.Think(frametime);
            // Runs after the base update so the animation uses this frame's transform.
            model.Update(frametime, Transform);            
        }

        public override void Draw(InstancedModelBatch instancedModelBatch)
        {
            if (DeleteEntity) { return; }
            base.Draw(instancedModelBatch);

            if (model != null)
            {
                // Fades in during the drop: 1 - OrbitalHeight / 2000, so a height of 1000 gives
                // 0.5 and full spawn height gives 0, which skips drawing and leaves only the
                // drop-zone marker.
                float alpha = 1.0f - (this.OrbitalHeight / Entity.ENTITY_SPAWNHEIGHT);
                alpha *= AlphaFactor;
                if (alpha > 0)
                {
                    model.SetEffectParameter("Alpha", alpha);
                    // The glow is lastHitTime / 0.1, which reaches 1 on a hit and fades to 0 over
                    // a tenth of a second.
                    model.SetEffectParameter("EmissiveColor", new Vector3(lastHitTime / ENTITY_HITFADETIME));
                    model.Draw(instancedModelBatch.ViewMatrix, instancedModelBatch.InvViewMatrix, 
                        instancedModelBatch.ProjectionMatrix);
                }
            }
        }
    }
}
