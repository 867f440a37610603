using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Collision
{
    public class SphereCollection
    {
        static BoundingSphere CreateSphere(int offset, short[] indexBuffer, int vertexOffset, Vector3[] vertexBuffer)
        {
            Vector3[] tri = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                int index = indexBuffer[i + offset] + vertexOffset;
                tri[i] = vertexBuffer[index];
            }

            return BoundingSphere.CreateFromPoints(tri);
        }

        public static List<BoundingSphere> CreateFromModel(Model model)
        {
            List<BoundingSphere> boundingSpheres = new List<BoundingSphere>();
            boundingSpheres.Clear();

            // Multiple meshes in the model
            foreach (ModelMesh mesh in model.Meshes)
                boundingSpheres.AddRange(Collision.SphereCollection.CreateFromModelMesh(model, mesh));

            return boundingSpheres;
        }

        public static List<BoundingSphere> CreateFromModelMesh(Model model, ModelMesh mesh)
        {
            // Total vertices and primitives in the model
            int totalVertices = 0, totalTris = 0;
            foreach (ModelMeshPart mesh_part in mesh.MeshParts)
            {
                totalVertices += mesh_part.VertexBuffer.VertexCount;
                totalTris += mesh_part.PrimitiveCount;
            }

            Vector3[] vertices = new Vector3[totalVertices];
            BoundingSphere[] tris = new BoundingSphere[totalTris];

            int v = 0, t = 0;
            // Transformation matrix of the model
            Matrix[] transforms = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(transforms);

            // transforms[mesh.ParentBone.Index] is the transform for all parts of the mesh
            // mesh_part.VertexOffset fixes the indices to be correct in relation to this parent mesh

            foreach (ModelMeshPart mesh_part in mesh.MeshParts)
            {
                int vertexCount = mesh_part.VertexBuffer.VertexCount;
                VertexPositionTexture[] vertexBuffer = new VertexPositionTexture[vertexCount];
                mesh_part.VertexBuffer.GetData<VertexPositionTexture>(0, vertexBuffer, 0, vertexCount, mesh_part.VertexBuffer.VertexDeclaration.VertexStride);

                // Transform vertex buffer
                for (int j = 0; j < vertexCount; j++)
                    vertices[v + j] = Vector3.Transform(vertexBuffer[j].Position, transforms[mesh.ParentBone.Index]);

                int vertexBufferSize = mesh_part.IndexBuffer.IndexCount;
                short[] indexBuffer = new short[vertexBufferSize];
                mesh_part.IndexBuffer.GetData(indexBuffer);

                // Build collision list of triangles
                for (int i = 0; i < mesh_part.PrimitiveCount; i++)
                    tris[t + i] = CreateSphere(mesh_part.StartIndex + (i * 3), indexBuffer, v + mesh_part.VertexOffset, vertices);

                // Next offset is after this vertex buffer (this is to increment vertices[x] to next part)
                v += vertexCount;
                // Move onward from previous triangle count
                t += mesh_part.PrimitiveCount;
            }
            return new List<BoundingSphere>(tris);
        }
    }
}
