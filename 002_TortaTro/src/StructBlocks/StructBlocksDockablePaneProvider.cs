/*
 * Builds the WPF content of the Struct-Blocks pane and turns clicks there into family placement.
 * The pane starts with a label and an upload button. Each chosen .rfa file adds a row with a
 * button showing the file name and a Remove button, and both carry the full path in Tag. A click
 * on a file button stores the path in the shared LoadFamilyHandler and raises its external event.
 * Revit then runs the handler where the API may be used, rather than inside the WPF click. The
 * rows are held only in the panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace StructBlocks
{
    public class StructBlocksDockablePaneProvider : IDockablePaneProvider
    {
        private StackPanel dockPanel;
        private static UIApplication _uiApp;
        /// <summary>
        /// Created in SetupDockablePane. FamilyButton_Click relies on it and on _loadFamilyHandler
        /// being set there first.
        /// </summary>
        private static ExternalEvent _loadFamilyEvent;
        private static LoadFamilyHandler _loadFamilyHandler;

        public static void SetApplication(UIApplication app)
        {
            _uiApp = app;
        }

        /// <summary>
        /// Revit calls this to get the pane's content and its first docking state.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            dockPanel = new StackPanel { Background = new SolidColorBrush(System.Windows.Media.Colors.White) };
            UpdateDockPanel();
            data.FrameworkElement = dockPanel;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Left,
                TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.ProjectBrowser
            };
            data.VisibleByDefault = true; // Ensure the pane is visible by default

            // Initialize external event handler
            _loadFamilyHandler = new LoadFamilyHandler();
            _loadFamilyEvent = ExternalEvent.Create(_loadFamilyHandler);
        }

        private void UpdateDockPanel()
        {
            // Clear would also remove any family rows. Here it runs only once, on the new panel.
            dockPanel.Children.Clear();

            // Add label and button to the dock panel
            var label = new Label { Content = "Your library is empty, please upload families." };
            var uploadButton = new Button { Content = "Upload Families" };
            uploadButton.Click += UploadButton_Click;

            dockPanel.Children.Add(label);
            dockPanel.Children.Add(uploadButton);
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                DefaultExt = ".rfa",
                Filter = "Revit Families (*.rfa)|*.rfa",
                Multiselect = true
            };

            // ShowDialog returns a nullable bool, which is true only when the user confirms.
            if (openFileDialog.ShowDialog() == true)
            {
                // Picking a file that is already listed adds a second row with the same path.
                foreach (var fileName in openFileDialog.FileNames)
                {
                    AddFamilyToPanel(fileName);
                }
            }
        }

        private void AddFamilyToPanel(string fileName)
        {
            StackPanel familyPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };

            Button familyButton = new Button
            {
                Content = System.IO.Path.GetFileName(fileName),
                Tag = fileName
            };
            familyButton.Click += FamilyButton_Click;

            Button removeButton = new Button
            {
                Content = "Remove",
                Tag = fileName,
                Margin = new Thickness(5, 0, 0, 0)
            };
            removeButton.Click += RemoveButton_Click;

            familyPanel.Children.Add(familyButton);
            familyPanel.Children.Add(removeButton);
            dockPanel.Children.Add(familyPanel);
        }

        private void FamilyButton_Click(object sender, RoutedEventArgs e)
        {
            // Raise only queues the handler. Placement happens later, when Revit runs it.
            if (sender is Button button && button.Tag is string filePath)
            {
                _loadFamilyHandler.FamilyPath = filePath;
                _loadFamilyEvent.Raise();
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string filePath)
            {
                var familyPanel = FindFamilyPanel(filePath);
                if (familyPanel != null)
                {
                    dockPanel.Children.Remove(familyPanel);
                }
            }
        }

        /// <summary>
        /// Finds the first row holding a button whose Tag equals the path, so with duplicate rows
        /// each Remove click takes out the earliest one.
        /// </summary>
        private StackPanel FindFamilyPanel(string familyPath)
        {
            foreach (var child in dockPanel.Children)
            {
                if (child is StackPanel panel)
                {
                    foreach (var panelChild in panel.Children)
                    {
                        if (panelChild is Button button && button.Tag is string tag && tag == familyPath)
                        {
                            return panel;
                        }
                    }
                }
            }
            return null;
        }
    }
}
