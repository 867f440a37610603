/*
 * Turns an XML effect description into an MGFX effect wrapped in an .xnb file. Write reads the
 * Parameter elements, giving each non-texture parameter a 16-byte slot in one constant buffer. It
 * then writes, in order, that buffer, one GLSL shader per Shader element (built by WriteShader), a
 * parameter table and one single-pass technique per Technique element into memory, and hands the
 * bytes to XnbWriter. Parameters and shaders are referred to by their position in the description,
 * so every table must be built from the same lists in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Placeholders
{
    /// <summary>
    /// Writes an effect description (parameters, GLSL shaders, techniques) as an MGFX effect for OpenGL in an .xnb file.
    /// </summary>
    /// <remarks>
    /// The values of all parameters that are not textures lie in one uniform array, "uniforms", shared by the shaders;
    /// each parameter's name is defined in the GLSL as its part of that array. A texture parameter names its sampler.
    /// </remarks>
    internal static class EffectWriter
    {
        /// <summary>
        /// Written at the start of the effect and again after the last technique.
        /// </summary>
        private const int MGFXSignature = 0x5846474D;

        /// <summary>
        /// The code treats Class 3 as a texture, which carries Sampler, Slot and Filter. Every
        /// other class carries an Offset in bytes into the uniform buffer.
        /// </summary>
        private class Parameter
        {
            public string Name;
            public byte Class;
            public byte Type;
            public byte Rows;
            public byte Columns;
            public int Offset;
            public string Sampler;
            public int Slot;
            public string Filter;
        }

        public static void Write(string descriptionFile, string xnbFile)
        {
            var document = new XmlDocument();
            document.Load(descriptionFile);
            var root = document.DocumentElement;

            var parameters = new List<Parameter>();
            var uniformSize = 0;
            // The document order of Parameter elements fixes each parameter's index and offset.
            foreach (XmlElement element in root.SelectNodes("Parameter"))
            {
                var p = new Parameter { Name = element.GetAttribute("Name") };
                switch (element.GetAttribute("Type"))
                {
                    case "float": p.Class = 0; p.Type = 3; p.Rows = 1; p.Columns = 1; break;
                    case "float2": p.Class = 1; p.Type = 3; p.Rows = 1; p.Columns = 2; break;
                    case "float3": p.Class = 1; p.Type = 3; p.Rows = 1; p.Columns = 3; break;
                    case "float4": p.Class = 1; p.Type = 3; p.Rows = 1; p.Columns = 4; break;
                    case "float4x4": p.Class = 2; p.Type = 3; p.Rows = 4; p.Columns = 4; break;
                    // Textures have no rows or columns, so they get no value floats later.
                    case "texture": p.Class = 3; p.Type = 7; break;
                    case "textureCube": p.Class = 3; p.Type = 9; break;
                    default: throw new InvalidDataException("Unknown type of " + p.Name);
                }
                if (p.Class == 3)
                {
                    p.Sampler = element.GetAttribute("Sampler");
                    // int.Parse throws when a texture has no Slot attribute.
                    p.Slot = int.Parse(element.GetAttribute("Slot"));
                    p.Filter = element.GetAttribute("Filter");
                }
                else
                {
                    p.Offset = uniformSize;
                    // Every scalar or vector takes a whole 16-byte vec4 and a matrix takes four.
                    // For example, float4x4 World, then float Alpha, then float2 Scale get offsets
                    // 0, 64 and 80, and a uniformSize of 96.
                    uniformSize += 16*(p.Class == 2 ? 4 : 1);
                }
                parameters.Add(p);
            }

            var shaders = new List<string>();
            var shaderElements = new List<XmlElement>();
            foreach (XmlElement element in root.SelectNodes("Shader"))
            {
                shaders.Add(element.GetAttribute("Name"));
                shaderElements.Add(element);
            }

            var mgfx = new MemoryStream();
            var w = new BinaryWriter(mgfx);
            w.Write(MGFXSignature);
            w.Write((byte) 10);
            w.Write((byte) 0);
            // The key depends only on the file name, so moving the description to another folder
            // does not change it.
            w.Write(Key(Path.GetFileName(descriptionFile)));

            // One constant buffer
            w.Write(1);
            w.Write("uniforms");
            // Never below 16 bytes, matching the GLSL array, which always has at least one vec4.
            w.Write((short) Math.Max(uniformSize, 16));
            var valueParameters = parameters.FindAll(p => p.Class != 3);
            w.Write(valueParameters.Count);
            foreach (var p in valueParameters)
            {
                // The index counts textures too, so it points into the full parameter table
                // written below.
                w.Write(parameters.IndexOf(p));
                w.Write((ushort) p.Offset);
            }

            w.Write(shaderElements.Count);
            foreach (var element in shaderElements)
                WriteShader(w, element, parameters, uniformSize);

            w.Write(parameters.Count);
            foreach (var p in parameters)
            {
                w.Write(p.Class);
                w.Write(p.Type);
                w.Write(p.Name);
                w.Write(string.Empty);
                w.Write(0);
                w.Write(p.Rows);
                w.Write(p.Columns);
                w.Write(0);
                w.Write(0);
                // Non-texture parameters get Rows*Columns zero floats as their default value: 16
                // for float4x4 and 1 for float.
                if (p.Class != 3)
                    for (var i = 0; i < p.Rows*p.Columns; i++)
                        w.Write(0f);
            }

            var techniques = root.SelectNodes("Technique");
            w.Write(techniques.Count);
            foreach (XmlElement technique in techniques)
            {
                w.Write(technique.GetAttribute("Name"));
                w.Write(0);
                w.Write(1);
                // Each technique has exactly one pass, named P0.
                w.Write("P0");
                w.Write(0);
                // IndexOf gives -1 both for a missing Vertex attribute and for a name that matches
                // no Shader element; a missing Pixel name likewise gives -1.
                w.Write(technique.HasAttribute("Vertex") ? shaders.IndexOf(technique.GetAttribute("Vertex")) : -1);
                w.Write(shaders.IndexOf(technique.GetAttribute("Pixel")));
                w.Write(false);
                w.Write(false);
                w.Write(false);
            }
            w.Write(MGFXSignature);
            w.Flush();

            // Creates the Shaders folder under the output directory on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(xnbFile));
            XnbWriter.Write(xnbFile, "Microsoft.Xna.Framework.Content.EffectReader", body =>
            {
                // The effect bytes are stored with a 32-bit length prefix inside the .xnb object.
                body.Write((int) mgfx.Length);
                body.Write(mgfx.ToArray());
            });
        }

        /// <summary>
        /// A key of the effect that stays the same from build to build (FNV-1a of its file name).
        /// </summary>
        private static int Key(string name)
        {
            // The hash is a uint because the start value exceeds int; each step's multiply wraps
            // modulo 2^32.
            var hash = 2166136261;
            foreach (var c in name)
                hash = (hash ^ c)*16777619;
            // Clearing the top bit keeps the key non-negative.
            return (int) (hash & 0x7fffffff);
        }

        private static void WriteShader(BinaryWriter w, XmlElement element, List<Parameter> parameters, int uniformSize)
        {
            var vertex = element.GetAttribute("Stage") == "Vertex";
            var glsl = new StringBuilder("#version 110\n");
            // One vec4 per 16 bytes, so a uniformSize of 96 declares uniforms[6].
            glsl.AppendFormat("uniform vec4 uniforms[{0}];\n", Math.Max(uniformSize/16, 1));
            foreach (var p in parameters)
            {
                var i = p.Offset/16;
                // The four consecutive vec4s become the matrix's four columns; World at offset 0
                // reads uniforms[0] to uniforms[3].
                if (p.Class == 2)
                    glsl.AppendFormat("#define {0} mat4(uniforms[{1}], uniforms[{2}], uniforms[{3}], uniforms[{4}])\n", p.Name, i, i + 1, i + 2, i + 3);
                else if (p.Class != 3)
                    glsl.AppendFormat("#define {0} uniforms[{1}].{2}\n", p.Name, i, "xyzw".Substring(0, p.Columns));
            }
            // Only pixel shaders declare samplers, and only those whose name appears anywhere in
            // the shader text, even inside a longer word or a comment.
            var samplers = parameters.FindAll(p => p.Class == 3 && !vertex && element.InnerText.Contains(p.Sampler));
            foreach (var p in samplers)
                glsl.AppendFormat("uniform {0} {1};\n", p.Type == 9 ? "samplerCube" : "sampler2D", p.Sampler);
            if (vertex)
                glsl.Append("uniform vec4 posFixup;\n");
            glsl.Append(element.InnerText);
            if (vertex)
            {
                // D3D to GL clip space, and the y flip for render targets, as MonoGame expects of its vertex shaders
                var code = glsl.ToString();
                // Cuts the text at its last closing brace, so the lines below run at the end of
                // the last function in the shader text. That text therefore has to end with the
                // function that sets gl_Position.
                var end = code.LastIndexOf('}');
                glsl = new StringBuilder(code.Substring(0, end));
                glsl.Append("    gl_Position.y = gl_Position.y * posFixup.y;\n");
                glsl.Append("    gl_Position.xy += posFixup.zw * gl_Position.ww;\n");
                glsl.Append("    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n");
            }

            w.Write(vertex);
            // The shader is stored as an ASCII byte count followed by those bytes.
            w.Write(Encoding.ASCII.GetByteCount(glsl.ToString()));
            w.Write(Encoding.ASCII.GetBytes(glsl.ToString()));

            w.Write((byte) samplers.Count);
            foreach (var p in samplers)
            {
                w.Write((byte) (p.Type == 9 ? 1 : 0));
                // The slot is written twice, once as the texture slot and once as the sampler
                // slot.
                w.Write((byte) p.Slot);
                w.Write((byte) p.Slot);
                // An empty Filter writes no sampler state; any other value writes one with clamp
                // addressing.
                w.Write(p.Filter != string.Empty);
                if (p.Filter != string.Empty)
                {
                    w.Write((byte) 1); // clamp
                    w.Write((byte) 1);
                    w.Write((byte) 1);
                    w.Write(new byte[4]);
                    // Only the exact text Point selects 1; every other filter name writes 0.
                    w.Write((byte) (p.Filter == "Point" ? 1 : 0));
                    w.Write(0);
                    w.Write(0);
                    w.Write(0f);
                }
                w.Write(p.Sampler);
                // The sampler is linked to its texture parameter by its index in the full
                // parameter list.
                w.Write((byte) parameters.IndexOf(p));
            }

            w.Write((byte) 1);
            w.Write((byte) 0);

            var attributes = element.SelectNodes("Attribute");
            w.Write((byte) attributes.Count);
            foreach (XmlElement attribute in attributes)
            {
                w.Write(attribute.GetAttribute("Name"));
                // Enum.Parse throws on an unknown usage name, and the written byte is the name's
                // position in Usage, so that order must not change.
                w.Write((byte) (Usage) Enum.Parse(typeof(Usage), attribute.GetAttribute("Usage")));
                w.Write(byte.Parse(attribute.GetAttribute("Index")));
                w.Write((short) 0);
            }
        }

        /// <summary>
        /// XNA's vertex element usages, in their order.
        /// </summary>
        private enum Usage
        {
            Position, Color, TextureCoordinate, Normal, Binormal, Tangent, BlendIndices, BlendWeight, Depth, Fog, PointSize, Sample, TessellateFactor
        }
    }

    internal static class XnbWriter
    {
        /// <summary>
        /// An .xnb file for DesktopGL holding one object read by the named content reader.
        /// </summary>
        public static void Write(string file, string reader, Action<BinaryWriter> writeObject)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            // One type reader follows: its name and a 32-bit version of 0.
            w.Write((byte) 1);
            w.Write(reader);
            w.Write(0);
            // No shared resources.
            w.Write((byte) 0);
            // The object's reader is given as its index plus one, so 1 means the first and only
            // reader.
            w.Write((byte) 1);
            writeObject(w);
            w.Flush();

            using (var output = new BinaryWriter(File.Create(file)))
            {
                output.Write(Encoding.ASCII.GetBytes("XNBd"));
                output.Write((byte) 5);
                output.Write((byte) 0);
                // The size counts the whole file: the 10-byte header (4 + 1 + 1 + 4) plus the
                // body.
                output.Write((uint) (10 + body.Length));
                output.Write(body.ToArray());
            }
        }
    }
}
