/*
 * Creates a "TortaTro" ribbon tab with two panels of large buttons. Each button is described by a
 * name, the full name of the command class Revit creates on click, and the name of an embedded PNG
 * used as its icon. CreateRibbonPanel builds one panel from such a list, and GetEmbeddedImage
 * reads each icon from this assembly.
 */
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfColor = System.Windows.Media.Color;

namespace TortaTro
{
    public class MainPlugin : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            string tabName = "TortaTro";
            application.CreateRibbonTab(tabName);

            // Create the first panel with two buttons
            CreateRibbonPanel(application, tabName, "Concrete Work", new (string, string, string)[]
            {
                ("BendingAndTag", "TortaTro.BendingAndTag", "TortaTro.Resources.icon1.png"),
                ("IsolateRebarsByHostCategory", "HideRebarsByHostCategory", "TortaTro.Resources.icon2.png")
            });

            // Create the second panel with one button
            CreateRibbonPanel(application, tabName, "Productivity", new (string, string, string)[]
            {
                ("StructBlocks", "StructBlocks.Command", "TortaTro.Resources.icon3.png")
            });

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        private void CreateRibbonPanel(UIControlledApplication application, string tabName, string panelName, (string name, string className, string imagePath)[] buttons)
        {
            RibbonPanel ribbonPanel = application.CreateRibbonPanel(tabName, panelName);

            // The button name is used both as its internal name and as its label, so names must
            // differ within a panel.
            foreach (var (buttonName, className, imagePath) in buttons)
            {
                string assemblyPath = Assembly.GetExecutingAssembly().Location;

                PushButtonData buttonData = new PushButtonData(
                    buttonName,
                    buttonName,
                    assemblyPath,
                    className);

                buttonData.LargeImage = GetEmbeddedImage(imagePath); // Load the embedded image

                ribbonPanel.AddItem(buttonData);
            }
        }

        private BitmapImage GetEmbeddedImage(string embeddedPath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Resource names are the default namespace plus the folder path joined with dots, as
            // in "TortaTro.Resources.icon1.png". A missing resource throws and stops the rest of
            // startup.
            using (Stream resource = assembly.GetManifestResourceStream(embeddedPath))
            {
                if (resource == null)
                {
                    throw new InvalidOperationException($"Resource '{embeddedPath}' not found.");
                }

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = resource;
                // With OnLoad, the whole image is read during EndInit, so it stays usable after
                // the using block closes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();

                return image;
            }
        }
    }
}
