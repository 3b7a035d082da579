using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Configuration;
using Contracts;
using LocalizedResources = Localization.Properties.Resources;

namespace DesktopInterface.Windows.Views
{
    /// <summary>
    /// Lets the user choose the printer of a job while the spooler is offline.
    /// </summary>
    public class OfflinePrinterSelectionControl : UserControl
    {
        readonly ListBox printerList;

        public OfflinePrinterSelectionControl(List<Printer> printers, IConfiguration configuration)
        {
            printerList = new ListBox { ItemsSource = printers, DisplayMemberPath = nameof(Printer.Name), MinWidth = 260, MinHeight = 120 };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = LocalizedResources.OfflinePrinterSelectionControl_Prompt.ReplaceProductName(configuration.Brand) });
            panel.Children.Add(printerList);
            panel.Children.Add(DialogParts.Buttons(Select));
            Content = panel;
        }

        /// <summary>
        /// Stays null until the user confirms a selection. It is only set together with a true
        /// dialog result.
        /// </summary>
        public Printer SelectedPrinter { get; private set; }

        void Select()
        {
            // Confirming with nothing selected keeps the dialog open and leaves SelectedPrinter
            // unchanged.
            if (printerList.SelectedItem is Printer printer)
            {
                SelectedPrinter = printer;
                // Setting DialogResult closes the window. WPF allows this only for a window shown
                // with ShowDialog.
                Window.GetWindow(this).DialogResult = true;
            }
        }
    }
}
