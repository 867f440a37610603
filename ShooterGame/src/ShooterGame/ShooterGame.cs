#region Using statements
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
#endregion

namespace ShooterGame
{
    public static class GameUtil
    {
        /// <summary>
        /// Main random number generator for the entire game.
        /// Safe to use from multiple threads.
        /// </summary>
        public static readonly ThreadSafeRandom RANDOM = new ThreadSafeRandom();

        public const float PLANET_RADIUS = 2500;   // just a constant, could base this on simulation but not required
        public const float PLANET_CIRCUMFERENCE = PLANET_RADIUS * 2 * (float)Math.PI;

        // rotation of -90 degrees about the X axis
        public static readonly Quaternion ROTATE_X_N90 = new Quaternion(-0.70710677f, 0f, 0f, 0.70710677f);
        public const int MAX_PLAYERS = 1;
        public const float FRAMETIME = 1 / 60f; // so many seconds per frame, not milliseconds/frame

        /// <summary>
        /// Test if two spheres intersect
        /// </summary>
        /// <param name="ACenter">Sphere A center</param>
        /// <param name="ARadius">Sphere A radius</param>
        /// <param name="BCenter">Sphere B center</param>
        /// <param name="BRadius">Sphere B radius</param>
        /// <returns></returns>
        public static bool Intersects(Vector3 ACenter, float ARadius, Vector3 BCenter, float BRadius)
        {
            if ((ACenter - BCenter).LengthSquared() < (ARadius + BRadius) * (ARadius + BRadius))
                return true;

            return false;
        }

        public static bool Intersects(BoundingSphere A, Vector3 Center, float Radius)
        {
            return Intersects(A.Center, A.Radius, Center, Radius);
        }

        /// <summary>
        /// Test if a sphere is visible from the camera specified.
        /// </summary>
        public static bool IsVisible(BoundingSphere bounds, GameCamera camera)
        {
            // first test if the point is in the same halfspace as the camera direction.  If so, it
            // is definitely visible.  (Dot product > 0)

            if (Vector3.Dot(bounds.Center, camera.inv_view.Translation) >= 0)
                return true;

            return camera.IsVisible(bounds) != (int)ContainmentType.Disjoint;
        }

        public static bool LineIntersection(Vector2 p1a, Vector2 p1b, Vector2 p2a, Vector2 p2b, ref Vector2 intersection)
        {
            float d = (p2b.Y - p2a.Y) * (p1b.X - p1a.X) - (p2b.X - p2a.X) * (p1b.Y - p1a.Y);
            float na = (p2b.X - p2a.X) * (p1a.Y - p2a.Y) - (p2b.Y - p2a.Y) * (p1a.X - p2a.X);
            float nb = (p1b.X - p1a.X) * (p1a.Y - p2a.Y) - (p1b.Y - p1a.Y) * (p1a.X - p2a.X);

            /* test if the line segments are coincedent or parallel */
            if (d == 0.0f)
            {
                return false;
            }

            float ua = na / d;
            float ub = nb / d;

            if (ua >= 0.0 && ua <= 1.0 && ub >= 0.0 && ub <= 1.0)
            {
                // Get the intersection point.
                intersection.X = p1a.X + ua * (p1b.X - p1a.X);
                intersection.Y = p1a.Y + ua * (p1b.Y - p1a.Y);
                return true;
            }

            return false;
        }

        public static Vector2 ClampToScreen(Vector2 Origin)
        {
            Origin.X = MathHelper.Clamp(Origin.X, (-Globals.ScreenResolution.VirtualWidth / 2), (Globals.ScreenResolution.VirtualWidth / 2));
            Origin.Y = MathHelper.Clamp(Origin.Y, (-Globals.ScreenResolution.VirtualHeight / 2), (Globals.ScreenResolution.VirtualHeight / 2));
            return Origin;
        }

        public static Vector2 ClampToScreen(Vector2 Origin, float radius)
        {
            Origin.X = MathHelper.Clamp(Origin.X, (-(Globals.ScreenResolution.VirtualWidth / 2) - radius), ((Globals.ScreenResolution.VirtualWidth / 2) + radius));
            Origin.Y = MathHelper.Clamp(Origin.Y, (-(Globals.ScreenResolution.VirtualHeight / 2) - radius), ((Globals.ScreenResolution.VirtualHeight / 2) + radius));
            return Origin;
        }

        public static Vector3 GetRandomVector(float scalex, float scaley, float scalez)
        {
            float dx = (float)(RANDOM.NextDouble() * 2 - 1) * scalex;
            float dy = (float)(RANDOM.NextDouble() * 2 - 1) * scaley;
            float dz = (float)(RANDOM.NextDouble() * 2 - 1) * scalez;

            return new Vector3(dx, dy, dz);             
        }

        public static Matrix GetRandomScaleTransform(float minscale, float maxscale)
        {
            float scalex = (float)RANDOM.NextDouble() * (maxscale - minscale) + minscale;
            float scaley = (float)RANDOM.NextDouble() * (maxscale - minscale) + minscale;
            float scalez = (float)RANDOM.NextDouble() * (maxscale - minscale) + minscale;

            return Matrix.CreateScale(scalex, scaley, scalez);
        }

        public static Quaternion GetRandomVelocity(float maxSpinRate)
        {
            float dx = (float)(RANDOM.NextDouble() * 2 - 1);
            float dy = (float)(RANDOM.NextDouble() * 2 - 1);
            float randomRotateZ = (float)(RANDOM.NextDouble() * 2 - 1) * maxSpinRate;

            Vector3 velocity = Vector3.Cross(Vector3.UnitZ, new Vector3(dx, dy, 0));

            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(velocity), randomRotateZ * FRAMETIME);
        }

        public static Quaternion GetRandomSpawnPoint()
        {
            double u = 2.0 * RANDOM.NextDouble() - 1.0;
            double theta = MathHelper.TwoPi * RANDOM.NextDouble();

            // uniform random points on a unit sphere
            double w = Math.Sqrt(1.0 - u * u);
            double x = w * Math.Cos(theta);
            double y = w * Math.Sin(theta);

            return CreateQuaternionFromPoint(new Vector3((float)x, (float)y, (float)u), true);
        }

        /// <summary>
        /// Returns the first matching entity along a path.
        /// </summary>
        public static Entity GetFirstIntersection(Containers.HashSet<Entity> obstacles, Vector3 Origin, float Radius, Entity skipEntity, bool friendlyFire)
        {
            for (int i = 0; i < obstacles.Count; i++)
            {
                Entity Obstacle = obstacles[i];

                if (Obstacle != skipEntity && Obstacle.IsInteractable)
                    if (friendlyFire || skipEntity == null || Obstacle.Team != skipEntity.Team)
                    {
                        Entity intersect = Obstacle.Intersects(Origin, Radius);
                        if (intersect != null)
                            return intersect;
                    }
            }

            return null;
        }

        /// <summary>
        /// Returns the linear origin of an entity.
        /// </summary>
        /// <param name="Origin">Entity origin</param>
        /// <returns>Linear origin</returns>
        public static Vector3 GetLinearOrigin(Quaternion Origin)
        {
            return Vector3.Transform(-Vector3.UnitZ * PLANET_RADIUS, Origin);
        }

        /// <summary>
        /// Return the full transformation matrix of an entity.
        /// </summary>
        /// <param name="origin">Entity origin</param>
        /// <returns>Full transformation matrix</returns>
        public static Matrix MakeEntityTransform(Quaternion origin)
        {
            return MakeEntityTransform(Quaternion.Identity, origin, 0f);
        }

        /// <summary>
        /// Return the full transformation matrix of an entity.
        /// </summary>
        /// <param name="localOrient">Local orientation (non-spherical)</param>
        /// <param name="origin">Entity origin</param>
        /// <returns>Full transformation matrix</returns>
        public static Matrix MakeEntityTransform(Quaternion localOrient, Quaternion origin)
        {
            return MakeEntityTransform(localOrient, origin, 0f);
        }

        /// <summary>
        /// Return the full transformation matrix of an entity.
        /// </summary>
        /// <param name="localOrient">Local orientation (non-spherical)</param>
        /// <param name="origin">Entity origin</param>
        /// <param name="addHeight">Height above the planet surface</param>
        /// <returns>Full transformation matrix</returns>
        public static Matrix MakeEntityTransform(Quaternion localOrient, Quaternion origin, float addHeight)
        {
            return Matrix.CreateFromQuaternion(origin * localOrient * ROTATE_X_N90) * Matrix.CreateTranslation(Vector3.Transform(-Vector3.UnitZ * (PLANET_RADIUS + addHeight), origin));
        }

        /// <summary>
        /// Return a non-spherical matrix given a spherical origin
        /// </summary>
        /// <param name="absOrient"></param>
        /// <param name="origin"></param>
        /// <returns></returns>
        public static Matrix MakeSimpleEntityTransform(Quaternion absOrient, Quaternion origin, float addHeight)
        {
            Matrix m = Matrix.CreateFromQuaternion(origin);

            m = Matrix.CreateFromQuaternion(absOrient) * Matrix.CreateTranslation(m.Forward * (PLANET_RADIUS + addHeight));

            return m;
        }
        public static Vector2 ConvertNormalToLatLong(Vector3 normal)
        {
            Vector2 retvec = Vector2.Zero;

            if (normal.X == 0 && normal.Y == 0)
            {
                if (normal.Z > 0)
                {
                    retvec.X = 0;
                    retvec.Y = 0;
                }
                else
                {
                    retvec.X = (float)Math.PI;
                    retvec.Y = 0;
                }
            }
            else
            {
                float long_rad = (float)Math.Atan2(normal.Y, normal.X) % MathHelper.TwoPi;
                float lat_rad = (float)Math.Acos(normal.Z) % MathHelper.TwoPi;

                retvec.X = lat_rad;
                retvec.Y = long_rad;
            }
            return retvec;
        }

        public static Vector3 ConvertLatLongToNormal(float lat, float lng)
        {
            Vector3 retvec = Vector3.Zero;

            retvec.X = (float)(Math.Cos(lat) * Math.Sin(lng));
            retvec.Y = (float)(Math.Sin(lat) * Math.Sin(lng));
            retvec.Z = (float)(Math.Cos(lng));

            return retvec;
        }

        public static Vector3 Convert2DRectTo3DSphere(float x, float y, float height)
        {
            return ConvertLatLongToNormal(x * MathHelper.TwoPi, y * MathHelper.Pi) * -height;
        }

        /// <summary>
        /// Returns a steering orientation from the current entity that avoids the rest of the game.
        /// Returns false if the orientation is essentially the same as the current orientation.
        /// </summary>
        /// <param name="entitylist">Entities to avoid, or null to query the obstacles around the entity</param>
        /// <param name="selfEntity">Entity that should do the avoiding</param>
        /// <returns>Steering orientation</returns>
        public static bool GetSteeringAngle(List<Entity> entitylist, Entity selfEntity, float avoidanceRadius, float movespeed, ref Quaternion result)
        {
            Vector3 localresult = Vector3.Zero;

            if (GetSteeringAngle(entitylist, selfEntity, avoidanceRadius, movespeed, ref localresult))
            {
                result = Quaternion.CreateFromYawPitchRoll(localresult.X, -localresult.Y, 0);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Creates an orientation where the up vector points towards your chosen vector.
        /// I.E. WAY more intuitive Quaternion.CreateFromRotationMatrix().
        /// </summary>
        /// <param name="v">Direction to point up</param>
        /// <returns></returns>
        public static Quaternion CreateQuaternionFromPoint(Vector3 v, bool unitlength)
        {
            Vector3 up = (unitlength) ? v : Vector3.Normalize(v);
            return Quaternion.CreateFromRotationMatrix(Matrix.CreateWorld(Vector3.Zero, up, new Vector3(up.X, -up.Z, up.Y)));
        }

        /// <summary>
        /// Returns a steering vector for the current entity that avoids the rest of the game.
        /// Returns false if the vector is essentially Vector3.Zero.
        /// </summary>
        /// <param name="entitylist">Entities to avoid, or null to query the obstacles around the entity</param>
        /// <param name="selfEntity">Entity that should do the avoiding</param>
        /// <returns>Steering orientation</returns>
        public static bool GetSteeringAngle(List<Entity> entitylist, Entity selfEntity, float avoidanceRadius, float movespeed, ref Vector3 result)
        {
            bool isAsteroid = selfEntity != null && (selfEntity is Asteroid || selfEntity is AsteroidCluster);
            Quaternion inverse = Quaternion.Inverse(selfEntity.Origin);
            result = Vector3.Zero;

            if (entitylist == null)
            {
                Matrix transform = selfEntity.Transform;
                Collision.CollisionGrid.CollisionResult collisionResult = selfEntity.QueryObstacles(Vector3.Transform(selfEntity.Bounds.Center, transform), avoidanceRadius);

                for (int i = 0; i < collisionResult.Data.Count; i++)
                {
                    Entity entity2 = collisionResult.Data[i];
                    if (entity2 != selfEntity && entity2.IsInteractable)
                        if (selfEntity == null || selfEntity != entity2.Owner)
                            if (!isAsteroid || entity2 is Asteroid || entity2 is AsteroidCluster)
                                if (selfEntity.Origin == entity2.Origin)
                                {
                                    float chaseradius = (entity2.EntityNumber / (float)(Math.PI / 4)) % (float)(Math.PI / 4);
                                    result = result + Vector3.Transform(Vector3.One, Matrix.CreateFromYawPitchRoll(chaseradius, 0, 0));
                                }
                                else
                                    entity2.AddAvoidanceVector(transform.Translation, avoidanceRadius, ref result);
                }
                collisionResult.Release();
            }
            else
            {
                Matrix transform = selfEntity.Transform;
                foreach (Entity entity2 in entitylist)
                {
                    if (entity2 != selfEntity && entity2.IsInteractable)
                        if (!isAsteroid || entity2 is Asteroid)
                            if (selfEntity.Origin == entity2.Origin)
                            {
                                float chaseradius = entity2.EntityNumber / (float)(Math.PI * 2);
                                result = result + Vector3.Transform(Vector3.One, Matrix.CreateFromYawPitchRoll(chaseradius, 0, 0));
                            }
                            else
                                entity2.AddAvoidanceVector(transform.Translation, avoidanceRadius, ref result);
                }
            }

            result = Vector3.Transform(-result, inverse);
            result.Z = 0;
            float length = result.Length();
            if (result != Vector3.Zero && movespeed > 0)
            {
                length = length * 0.5f / PLANET_RADIUS;
                result.Normalize();
                length = Math.Min(Math.Max(length, 0f), MathHelper.PiOver2);
                result = result * length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a vector pushing the entity away from an obstacle when the two are within range.
        /// </summary>
        /// <param name="entity">Steering entity position</param>
        /// <param name="avoidanceRadius">Radius to avoid in</param>
        /// <param name="obstacle">Position of the entity to avoid</param>
        /// <param name="obstacleRadius">Radius of the entity to avoid</param>
        /// <param name="dirVec">Vector to add</param>
        public static void AddAvoidanceVector(Vector3 entity, float avoidanceRadius, Vector3 obstacle, float obstacleRadius, ref Vector3 dirVec)
        {
            float avoidanceradius;
            Vector3 vecToV = entity - obstacle;
            float vecLengthSq = Vector3.Dot(vecToV, vecToV);

            avoidanceradius = obstacleRadius + avoidanceRadius;
            if (vecLengthSq >= avoidanceradius * avoidanceradius)
                return;

            if (vecLengthSq < 1)
            {
                dirVec = dirVec + GetRandomVector(avoidanceradius, avoidanceradius, avoidanceradius);
                return;
            }

            float vecLength = (float)Math.Sqrt(vecLengthSq);
            float scale = (avoidanceradius - vecLength) / vecLength;

            dirVec = dirVec + (vecToV * scale);
        }

        /// <summary>
        /// Convert a quaternion into axis-angle representation.
        /// Returns a Vector4 of the axis and angle in each term.  If angle is 0, the 
        /// appropriate return is Vector4.0 with the w term containing the angle.
        /// 
        /// NOTE:  This does not correct for reverse rotation, so "Up" does not 
        /// return a neagitve angle.. it just returns an axis of -x/-y
        /// with the appropriate (identical) angle.
        /// </summary>
        /// <param name="q1"></param>
        /// <returns></returns>
        public static Vector4 AxisAngleFromQuaternion(Quaternion q1)
        {
            Vector4 result = Vector4.Zero;

            if (q1.W < 0)
                q1 = q1 * -1;
            if (q1.W > 1)
                q1.Normalize();

            result.W = (float)(2 * Math.Acos(q1.W));

            double s1 = Math.Sqrt(1 - q1.W * q1.W);
            if (s1 < 0.001)
            {
                result.X = q1.X;
                result.Y = q1.Y;
                result.Z = q1.Z;
            }
            else
            {
                result.X = (float)(q1.X / s1);
                result.Y = (float)(q1.Y / s1);
                result.Z = (float)(q1.Z / s1);
            }

            return result;
        }
        /// <summary>
        /// Returns the angle (in radians) between v1 and v2, in the range [0, pi].
        /// </summary>
        /// <returns></returns>
        public static float VectorAngle(Vector3 v1, Vector3 v2)
        {
            float sin;

            float cos = Vector3.Dot(v1, v2);
            sin = Vector3.Cross(v1, v2).Length();

            if (sin == 0 && cos == 0)
                return 0;	// error

            return (float)Math.Atan2(sin, cos);
        }

        public static Quaternion CreateAngularVelocity(float dx, float dy, float velocity)
        {
            Vector3 within_plane_vector = new Vector3(dx, dy, 0);

            if (within_plane_vector == Vector3.Zero || velocity == 0)
                return Quaternion.Identity;

            within_plane_vector.Normalize();
            Vector3 Xform = Vector3.Cross(within_plane_vector, Vector3.UnitZ);

            return Quaternion.CreateFromAxisAngle(Xform, velocity * FRAMETIME);
        }

        public static Quaternion CreateAngularVelocity(Vector3 localVector, float radians_per_sec)
        {
            return CreateAngularVelocity(localVector.X, localVector.Y, radians_per_sec);
        }

        public static Quaternion NormalizeVelocity(Quaternion velocity, float radians_per_sec)
        {
            Vector4 AngleAxis = AxisAngleFromQuaternion(velocity);
            Vector3 v = new Vector3(AngleAxis.X, AngleAxis.Y, AngleAxis.Z);
            float negative = (AngleAxis.W >= 0) ? (1) : (-1);

            if (v == Vector3.Zero)
                return Quaternion.Identity;

            v.Normalize();

            return Quaternion.CreateFromAxisAngle(v, radians_per_sec * FRAMETIME * negative);
        }

        public static Quaternion LimitVelocity(Quaternion velocity, float radians_per_sec)
        {
            Vector4 AngleAxis = AxisAngleFromQuaternion(velocity);
            Vector3 v = new Vector3(AngleAxis.X, AngleAxis.Y, AngleAxis.Z);

            float negative = (AngleAxis.W >= 0) ? (1) : (-1);

            if (v == Vector3.Zero)
                return Quaternion.Identity;

            AngleAxis.W = MathHelper.Clamp(AngleAxis.W / FRAMETIME, -radians_per_sec, radians_per_sec) * FRAMETIME;

            v.Normalize();

            return Quaternion.CreateFromAxisAngle(v, AngleAxis.W * negative);
        }

        /// <summary>
        /// Given a linear target entity, returns the velocity to chase that entity.
        /// </summary>
        /// <param name="origin">Origin of the chasing entity</param>
        /// <param name="movespeed">Rate of chasing</param>
        /// <param name="target">Entity to chase</param>
        /// <returns></returns>

        public static Quaternion GetChaseVelocity(Quaternion origin, float movespeed, Entity target)
        {
            Vector3 newTransform = Vector3.Transform(target.LinearOrigin, Quaternion.Inverse(origin));
            return CreateAngularVelocity(newTransform, movespeed);
        }

        public static Quaternion GetLocalOrientation(Vector3 vVelocity)
        {
            return GetLocalOrientation(vVelocity.X, vVelocity.Y);
        }

        /// <summary>
        /// Returns the rotation about the Z axis that faces the direction (dx, dy).
        /// Does not normalize the vector.
        /// </summary>
        /// <param name="dx">Direction X</param>
        /// <param name="dy">Direction Y</param>
        /// <returns></returns>

        public static Quaternion GetLocalOrientation(float dx, float dy)
        {
            if (dx == 0 && dy == 0)
                return Quaternion.Identity;

            float angleZ = (float)Math.Atan2(dy, dx) - (float)(Math.PI / 2);
            return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angleZ);
        }

        /// <summary>
        /// Given a global target, return the local orientation to look at it.
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static Quaternion GetChaseOrientation(Quaternion origin, Vector3 target)
        {
            return GetLocalOrientation(Vector3.Transform(target, Quaternion.Inverse(origin)));
        }

    }

    public static class Fonts
    {
        /// <summary>
        /// Font used for fallback text in the game.
        /// </summary>
        public static SpriteFont DefaultFont { get { return defaultFont; } }
        private static SpriteFont defaultFont;

        public static readonly Color CountColor = new Color(79, 24, 44);
        public static readonly Color TitleColor = new Color(59, 18, 6);
        public static readonly Color CaptionColor = new Color(228, 168, 57);
        public static readonly Color HighlightColor = new Color(223, 206, 148);
        public static readonly Color DisplayColor = new Color(68, 32, 19);
        public static readonly Color DescriptionColor = new Color(0, 0, 0);
        public static readonly Color RestrictionColor = new Color(0, 0, 0);
        public static readonly Color ModifierColor = new Color(0, 0, 0);
        public static readonly Color MenuSelectedColor = new Color(248, 218, 127);

        private static Dictionary<string, SpriteFont> fontTable;
        private static string[] singleline = new string[1];

        public static SpriteFont GetFont(string name)
        {
            if (name == string.Empty)
                return defaultFont;
            if (!fontTable.ContainsKey(name))
                fontTable.Add(name, ContentAssembly.ThreadSafeContentManager.LoadContent<SpriteFont>(name));

            return fontTable[name];
        }

        public static void LoadContent()
        {
            if (!ContentAssembly.ThreadSafeContentManager.IsInitialized)
                throw new ArgumentNullException("contentManager");

            fontTable = new Dictionary<string, SpriteFont>();

            defaultFont = GetFont("Fonts/DefaultFont");
        }

        public static void UnloadContent()
        {
            defaultFont = null;
        }

        private static string[] SplitLines(string text)
        {
            if (text.Contains("\n"))
                return text.Split('\n');

            singleline[0] = text;
            return singleline;
        }

        public static void DrawCenteredText(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 position, Color color, float fontScale)
        {
            if (spriteBatch == null)
                throw new ArgumentNullException("spriteBatch");
            if (font == null)
                throw new ArgumentNullException("font");

            if (string.IsNullOrEmpty(text)) return;

            string[] lines = SplitLines(text);
            foreach (string line in lines)
            {
                // Calculate the center.
                Vector2 center = font.MeasureString(line) * fontScale;
                Vector2 offset = new Vector2(position.X - (int)center.X / 2, position.Y);
                // Draw the line.
                spriteBatch.DrawString(font, line, offset, color, 0, Vector2.Zero, fontScale, SpriteEffects.None, 0f);
                // Next line.
                position.Y += font.LineSpacing * fontScale;
            }
        }

        public static void DrawLeftAlignedText(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 position, Color color, float fontScale)
        {
            if (spriteBatch == null)
                throw new ArgumentNullException("spriteBatch");
            if (font == null)
                throw new ArgumentNullException("font");

            if (string.IsNullOrEmpty(text)) return;

            string[] lines = SplitLines(text);
            foreach (string line in lines)
            {
                // Draw the line.
                spriteBatch.DrawString(font, line, position, color, 0, Vector2.Zero, fontScale, SpriteEffects.None, 0f);
                // Next line.
                position.Y += font.LineSpacing * fontScale;
            }
        }

        public static void DrawRightAlignedText(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 position, Color color, float fontScale)
        {
            if (spriteBatch == null)
                throw new ArgumentNullException("spriteBatch");
            if (font == null)
                throw new ArgumentNullException("font");

            if (string.IsNullOrEmpty(text)) return;

            string[] lines = SplitLines(text);
            foreach (string line in lines)
            {
                // Measure the line.
                Vector2 center = font.MeasureString(line) * fontScale;
                Vector2 offset = new Vector2(position.X - center.X, position.Y);
                // Draw the line.
                spriteBatch.DrawString(font, line, offset, color, 0, Vector2.Zero, fontScale, SpriteEffects.None, 0f);
                // Next line.
                position.Y += font.LineSpacing * fontScale;
            }
        }
    }
}
