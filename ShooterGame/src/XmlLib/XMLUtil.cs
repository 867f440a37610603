using System;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace XmlLib
{
    /// <summary>
    /// Fills objects' fields from the child elements of an XML node.
    /// </summary>
    public static class XMLUtil
    {
        /// <summary>
        /// The node's text, or the default when there is no node.
        /// </summary>
        public static string GetNodeText(XmlNode node, string defaultValue)
        {
            return node != null ? node.GetNodeText() : defaultValue;
        }

        /// <summary>
        /// Sets every field of the object named by a child element; false when a child names no field or can't be read.
        /// </summary>
        public static bool ParseMemberTemplate(object target, XmlNode node)
        {
            for (var child = node.FirstChild; child != null; child = child.NextSibling)
                if (!SetMemberValue(target, node, child.Name))
                    return false;
            return true;
        }

        /// <summary>
        /// Sets the object's field or property of that name from the node's child element of the same name.
        /// </summary>
        public static bool SetMemberValue(object target, XmlNode node, string member)
        {
            var child = node.GetNodeByName(member);
            if (child == null)
                return false;

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var field = target.GetType().GetField(member, flags);
            var property = field == null ? target.GetType().GetProperty(member, flags) : null;
            var type = field != null ? field.FieldType : property != null ? property.PropertyType : null;
            if (type == null)
                return false;

            try
            {
                var value = Parse(type, child.GetNodeText());
                if (field != null) field.SetValue(target, value);
                else property.SetValue(target, value, null);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text);
            if (type == typeof(float)) return XmlString.StringToFloat(text);
            if (type == typeof(Color)) return XmlString.ToColor(text);
            if (type == typeof(Vector3)) return XmlString.ToVector3(text);

            var v = XmlString.ToFloats(text, 4);
            if (type == typeof(Vector2)) return new Vector2(v[0], v[1]);
            if (type == typeof(Vector4)) return new Vector4(v[0], v[1], v[2], v[3]);
            if (type == typeof(Rectangle)) return new Rectangle((int) v[0], (int) v[1], (int) v[2], (int) v[3]);
            throw new FormatException("No reader for " + type.Name);
        }
    }
}
