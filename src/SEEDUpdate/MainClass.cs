/*
 * Initializes Gtk, shows the updater window, runs its command-line work on a separate thread, then
 * blocks in the Gtk main loop.
 */
using System.Threading;
using PribeVex.Seed;
namespace SEEDUpdate
{
    class MainClass
    {
        static winUpdater _window;

        public static void Main(string[] args)
        {
            Gtk.Application.Init();

            _window = new winUpdater();
            _window.Show();
            Thread work = new Thread( () => _window.Run(args));
            work.Start();
            Gtk.Application.Run();
        }
    }
}
