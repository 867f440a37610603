/*
 * Tests of the XML layer and the loaders built on it. The first three parse in-memory documents
 * through Parse and check XmlNode's element walk and own text, XmlString's value conversions and
 * save-file scrambling, and XMLUtil's filling of fields by reflection. The last two call
 * TestContent.Use() first and check that a GUI template and a map script load through
 * WindowDefLoader and GameSpawnLoader.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameScript;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Particle3D;
using XmlLib;
using Xunit;

namespace ShooterGame.Tests
{
    public class DataFileTests
    {
        /// <summary>
        /// The result is the document node, not its root element, so callers reach the root with
        /// GetNodeByName or FirstChild.
        /// </summary>
        private static XmlNode Parse(string xml)
        {
            return XmlNode.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        [Fact]
        public void XmlNodesWalkElementsAndReadTheirOwnText()
        {
            // The comment and the loose text are not elements, so FirstChild skips to A and the
            // walk ends in null after B. GetNodeText joins " own " and "text" with the comment
            // left out and trims the result to "own text"; the test then removes the space.
            var root = Parse("<Root><!-- note --> own <A> 1.5 </A>text<B><C>inner</C></B></Root>").GetNodeByName("Root");

            Assert.Equal("A", root.FirstChild.Name);
            Assert.Equal("B", root.FirstChild.NextSibling.Name);
            Assert.Null(root.FirstChild.NextSibling.NextSibling);
            Assert.Equal("owntext", root.GetNodeText().Replace(" ", ""));
            Assert.Equal(1.5f, XmlString.StringToFloat(root.GetNodeByName("A").GetNodeText()));
            // B holds only the element C, so its own text is empty. C is a grandchild, and
            // GetNodeByName searches direct children only, so it gives null and GetNodeText falls
            // back to the default.
            Assert.Equal(string.Empty, root.GetNodeByName("B").GetNodeText());
            Assert.Null(root.GetNodeByName("C"));
            Assert.Equal("dflt", XMLUtil.GetNodeText(root.GetNodeByName("C"), "dflt"));
        }

        [Fact]
        public void ValuesConvertBothWays()
        {
            var color = XmlString.ToColor("1 0.5 0 1");
            Assert.Equal(new Color(255, 127, 0, 255), color);
            Assert.Equal(color, XmlString.ToColor(XmlString.ToString(color)));
            Assert.Equal(new Vector3(1, -2, 3.5f), XmlString.ToVector3("1 -2 3.5"));
            Assert.Equal(0, XmlString.IStringCompare("Random", "rANDOM"));
            Assert.NotEqual(0, XmlString.IStringCompare("Random", "Any"));

            const string save = "<SaveGameData><credits>12</credits><name>Ünïcode</name></SaveGameData>";
            // The stored form is Base64 of the UTF-8 bytes XORed with the key, so no tag name
            // shows in it. XORing again undoes it, so the exact text comes back, non-ASCII name
            // included.
            var stored = XmlString.EncryptedXML(save);
            Assert.DoesNotContain("credits", stored);
            Assert.Equal(save, XmlString.DecryptXML(stored));
        }

        [Fact]
        public void ParticleSettingsFillFromTheirFileOrNotAtAll()
        {
            var settings = new SpriteParticleSystem.ParticleSettings();
            var node = Parse("<ParticleSettings><MaxParticles>40</MaxParticles><Gravity>0 -9 0</Gravity>" +
                "<MinColor>1 0 0 1</MinColor><DestinationBlend>One</DestinationBlend><PostProcessed>true</PostProcessed></ParticleSettings>").FirstChild;
            // Each child is read by the type of its field: an int, a Vector3 from "0 -9 0", "1 0 0
            // 1" as a Color equal to Color.Red, an enum named case-insensitively, and a bool.
            Assert.True(XMLUtil.ParseMemberTemplate(settings, node));
            Assert.Equal(40, settings.MaxParticles);
            Assert.Equal(new Vector3(0, -9, 0), settings.Gravity);
            Assert.Equal(Color.Red, settings.MinColor);
            Assert.Equal(Blend.One, settings.DestinationBlend);
            Assert.True(settings.PostProcessed);

            // A child that names no field or property makes the whole call false. "many" makes
            // int.Parse throw FormatException, which SetMemberValue turns into false. Fields set
            // before the failing child keep their new values.
            Assert.False(XMLUtil.ParseMemberTemplate(new SpriteParticleSystem.ParticleSettings(), Parse("<P><NoSuchField>1</NoSuchField></P>").FirstChild));
            Assert.False(XMLUtil.ParseMemberTemplate(new SpriteParticleSystem.ParticleSettings(), Parse("<P><MaxParticles>many</MaxParticles></P>").FirstChild));
        }

        [Fact]
        public void GuiLayoutLoadsThroughWindowDefLoader()
        {
            TestContent.Use();
            var window = WindowDefLoader.LoadTemplate("GUI/Test");

            Assert.Equal("Root", window.Name);
            Assert.Equal(new Rectangle(0, 0, 854, 480), window.Rect);
            Assert.Equal(2, window.Children.Count);
            var title = window.Children[0];
            Assert.Equal("Title", title.Name);
            Assert.Same(window, title.Parent);
            Assert.Equal(0.5f, title.Blink);
            Assert.Equal("A   B", title.Text);
            Assert.Equal(new Color(255, 128, 0, 128), title.Forecolor);
            Assert.Equal("onPress", window.Children[1].Event);

            // A template without a file gives null instead of throwing.
            Assert.Null(WindowDefLoader.LoadTemplate("GUI/Missing"));
        }

        [Fact]
        public void MapScriptLoadsThroughGameSpawnLoader()
        {
            TestContent.Use();
            List<GameScriptEvent> events = GameSpawnLoader.LoadTemplate("Maps/Test");

            Assert.Equal(new[] { typeof(Wait), typeof(Repeat), typeof(Conditional) }, events.ConvertAll(e => e.GetType()));
            Assert.Equal("2.5", events[0].Data);
            Assert.Equal("3", events[1].Data);
            // An event at the top of the script has NullEvent as its parent rather than null.
            Assert.Same(GameScriptEvent.NullEvent, events[0].Parent);
            Assert.Equal("Kills > 4", events[2].Data);
        }
    }
}
