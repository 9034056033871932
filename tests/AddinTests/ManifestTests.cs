/*
 * Checks what Revit needs in order to start the add-ins. Every AddIn entry in the two manifests
 * must name a class that exists and implements the interface its Type attribute calls for. The
 * three ribbon icons must be embedded in the TortaTro assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace AddinTests
{
    /// <summary>The ribbon and the pane cannot start here (WPF): what Revit starts them from must be in place.</summary>
    public class ManifestTests
    {
        [Fact]
        public void ManifestsNameTheAddInClassesAndTheRibbonIconsAreEmbedded()
        {
            // Both manifests are loaded from the directory the tests run from.
            foreach (string manifest in new[] { "BeamRinfDeatil.addin", "TortaTro.addin" })
            {
                foreach (XElement addIn in XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, manifest)).Root.Elements("AddIn"))
                {
                    Assembly assembly = Assembly.Load(Path.GetFileNameWithoutExtension(addIn.Element("Assembly").Value));
                    Type type = assembly.GetType(addIn.Element("FullClassName").Value, true);
                    // Any Type value other than "Command" is checked as an application.
                    Type expected = addIn.Attribute("Type").Value == "Command" ? typeof(IExternalCommand) : typeof(IExternalApplication);
                    Assert.True(expected.IsAssignableFrom(type), type.FullName);
                }
            }

            string[] resources = typeof(TortaTro.MainPlugin).Assembly.GetManifestResourceNames();
            // The icon names must be a subset of the resource names, so all three must be
            // embedded.
            Assert.Subset(resources.ToHashSet(), new[] { 1, 2, 3 }.Select(i => $"TortaTro.Resources.icon{i}.png").ToHashSet());
        }
    }
}
