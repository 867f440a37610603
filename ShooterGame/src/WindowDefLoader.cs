/*
 * Builds a WindowDef tree from an XML content asset. LoadTemplate finds the GUIDef node, and
 * ParseTemplate maps each child element onto the public WindowDef field of the same name,
 * recursing into Children/Item elements. Fonts and images are not loaded here;
 * WindowDef.LoadContent does that later.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XmlLib;
using ContentAssembly;

public static class WindowDefLoader
{
    /// <summary>
    /// Elements whose name matches no public member are skipped, and properties or fields of other
    /// types are read but ignored. A malformed number, boolean or rectangle throws from its Parse
    /// call and ends the load.
    /// </summary>
    private static WindowDef ParseTemplate(XmlNode node)
    {
        // Load all properties.
        WindowDef window = new WindowDef();

        for (XmlNode itr = node.FirstChild; itr != null; itr = itr.NextSibling)
        {
            // Read children.
            if (itr.Name == "Children")
            {
                for (XmlNode ds = itr.FirstChild; ds != null; ds = ds.NextSibling)
                {
                    if (ds.Name == "Item")
                    {
                        WindowDef child = ParseTemplate(ds);
                        if (child != null)
                        {
                            // The parent link lets Intersects sum the parent-relative offsets.
                            child.Parent = window;
                            window.Children.Add(child);
                        }
                    }
                }
                continue;
            }

            MemberInfo[] info = window.GetType().GetMember(itr.Name);
            if (info.Length == 0)
                continue;
            string value = itr.GetNodeText();
            switch (info[0].MemberType)
            {
                case MemberTypes.Field:
                    // Load field.
                    if (((FieldInfo)info[0]).FieldType == typeof(string))
                    {
                        ((FieldInfo)info[0]).SetValue(
                            window, value);
                    }
                    else if (((FieldInfo)info[0]).FieldType == typeof(bool))
                    {
                        ((FieldInfo)info[0]).SetValue(
                            window, bool.Parse(value));
                    }
                    else if (((FieldInfo)info[0]).FieldType == typeof(int))
                    {
                        ((FieldInfo)info[0]).SetValue(
                            window, int.Parse(value));
                    }
                    else if (((FieldInfo)info[0]).FieldType == typeof(float))
                    {
                        ((FieldInfo)info[0]).SetValue(
                            window, XmlString.StringToFloat(value));
                    }
                    else if (((FieldInfo)info[0]).FieldType == typeof(Color))
                    {
                        // Colours are hex AARRGGBB, and each channel is masked and scaled to the
                        // range 0 to 1. "FF00FF00" gives opaque green. A six-digit "FF0000" has
                        // alpha 0, so it is fully transparent and Draw skips it.
                        int v = int.Parse(value, System.Globalization.NumberStyles.HexNumber);
                        Color color = new Color((v & 0xff0000) / (float)0xff0000, (v & 0x00ff00) / (float)0xff00, (v & 0x0000ff) / (float)0xff, (v & 0xff000000) / (float)0xff000000);
                        ((FieldInfo)info[0]).SetValue(
                            window, color);
                    }
                    else if (((FieldInfo)info[0]).FieldType == typeof(Rectangle))
                    {
                        // Expects "x y width height" separated by single spaces.
                        string[] v = value.Split(new char[] { ' ' });
                        Rectangle rect = new Rectangle(int.Parse(v[0]), int.Parse(v[1]), int.Parse(v[2]), int.Parse(v[3]));
                        ((FieldInfo)info[0]).SetValue(
                            window, rect);
                    }
                    break;
                case MemberTypes.Property:
                    break;
            }
        }

        // Focus colours are copied from the final normal colours, so after every parse they match
        // them.
        window.FocusForecolor = window.Forecolor;
        window.FocusMatcolor = window.Matcolor;

        // Tabs become three spaces before wrapping measures the text.
        window.Text = window.Text.Replace("\t", "   ");
        return window;
    }
    
    /// <summary>
    /// Returns null when the asset or its GUIDef node is missing.
    /// </summary>
    public static WindowDef LoadTemplate(string name)
    {
        WindowDef win = null;
        XmlNode node = ThreadSafeContentManager.LoadContent<XmlNode>(name);
        if (node != null)
        {
            node = node.GetNodeByName("GUIDef");

            if (node != null)
            {
                win = ParseTemplate(node);
            }
        }
        return win;
    }

}
