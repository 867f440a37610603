/*
 * Holds a frame's camera matrices and a cone-based visibility test. Configure builds the view, the
 * projection and a view cone around the view direction, and IsVisible classifies a bounding sphere
 * against that cone as -1, 0 or 1.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace ShooterGame
{
    public struct GameCamera
    {
        public Matrix view;
        public Matrix inv_view;
        public Matrix projection;

        public Vector3 viewNormal;
        public float cone_sin, cone_cos;
        public float aspectRatio;
        public void Configure(Matrix newview, float viewAngle)
        {
            // World points are scaled by 0.01 before newview is applied, so the 1 to 500 near and
            // far planes are in these scaled units.
            view = Matrix.CreateScale(0.01f) * newview;
            aspectRatio = Globals.ScreenResolution.ScreenAspectRatio;
            inv_view = Matrix.Invert(view);
            projection = Matrix.CreatePerspectiveFieldOfView(viewAngle, aspectRatio, 1.0f, 500.0f);

            viewNormal = Vector3.Normalize(inv_view.Forward);
            
            // The cone's half-angle has a tangent of 2000 over the camera's distance from the
            // origin, so the cone narrows as the camera moves away. At distance 2000 it is 45
            // degrees, with sin and cos about 0.707.
            double view_angle = System.Math.Atan2(2000.0, inv_view.Translation.Length());
            cone_sin = (float)System.Math.Sin(view_angle);
            cone_cos = (float)System.Math.Cos(view_angle);
        }

        public int IsVisible(BoundingSphere bounds)
        {
            Vector3 dir = bounds.Center - inv_view.Translation;
            float par = Vector3.Dot(dir, viewNormal);
            float per = par * cone_sin;
            float csd = cone_cos * cone_cos * Vector3.Dot(dir, dir);
            // AC is negative only when par squared exceeds cos squared times the squared distance,
            // meaning the center lies within the cone's angle of the view axis; only then can 1 be
            // returned.
            float AC = csd - (par * par);
            float val = AC - (bounds.Radius) * (bounds.Radius);
            if (per < bounds.Radius || AC > 0)
            {
                if ((val) < (2 * (bounds.Radius) * per)) return -1;
                if (AC < 0) return 1;
            }
            else
            {
                if (-(val) < (2 * (bounds.Radius) * per)) return -1;
                if (AC < 0) return 1;
            }
            return 0;
        }
    }
}
