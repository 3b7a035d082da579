using System;

namespace DesktopInterface
{
    static class Program
    {
        /// <summary>
        /// The UI thread needs a single-threaded apartment for the WPF dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            new Ui().Run();
        }
    }
}
