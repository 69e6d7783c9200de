/*
 * Runs the GTK main window only in the first process that creates the mutex named "Connex"; any
 * later instance finds that mutex taken and exits at once.
 */
using System.Threading;

namespace Connex
{
    internal class MainClass
    {
        public static void Main(string[] args)
        {
            bool createdNew;
            using (new Mutex(true, "Connex", out createdNew))
            {
                if (createdNew)
                {
                    Gtk.Application.Init();
                    var mainWindow = new MainWindow();
                    new Shared.Controller(new DesktopSpecific(), mainWindow);
                    Gtk.Application.Run();
                }
            }
        }
    }
}
