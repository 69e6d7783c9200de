using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Connex;
using Shared;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Connex.Tests
{
    /// <summary>
    /// Runs the program once for the test run, as MainClass joins it (MainWindow, Controller,
    /// DesktopSpecific), and plugs units of the USB stand-in (stubs/usb) into it. Prepare sets up
    /// the files beside the exe that pick the mode.
    /// </summary>
    public static partial class App
    {
        static readonly string BaseDir = Path.GetDirectoryName(typeof(App).Assembly.Location) + Path.DirectorySeparatorChar;

        static App()
        {
            // The tests run in the test host's own domain, so that the entry assembly is set; the
            // program's files beside its exe (local.txt) are looked up in the tests' folder.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = BaseDir;
        }
        static MainWindow _window;
        static string _unitFile;
        static Thread _gtkThread;

        /// <summary>How often the program has quit; the test run goes on with the same window.</summary>
        public static int Quits;

        static partial void Prepare(string baseDir);

        public static MainWindow Window
        {
            get
            {
                if (_window == null)
                {
                    Prepare(BaseDir);
                    Environment.SetEnvironmentVariable("CONNEX_UNIT", Path.Combine(Path.GetTempPath(), "connex-no-unit"));
                    new Thread(() =>
                    {
                        MainClass.Main(new string[0]);
                        while (true)
                        {
                            Quits++;
                            Gtk.Application.Run();
                        }
                    }) { IsBackground = true }.Start();
                    _window = OnGtk(() => Gtk.Window.ListToplevels().OfType<MainWindow>().First());
                }
                return _window;
            }
        }

        public static Controller Controller
        {
            get { return (Controller)Get<Delegate>(Window, "BurnFirmware").Target; }
        }

        public static DeviceAPI Api
        {
            get { return Get<DeviceAPI>(Controller, "_api"); }
        }

        /// <summary>The unit as the program last read it.</summary>
        public static DeviceInfo Device
        {
            get { return Api.DeviceInfo; }
        }

        public static T OnGtk<T>(Func<T> func)
        {
            if (Thread.CurrentThread == _gtkThread)
                return func();
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim();
            Gtk.Application.Invoke(delegate
            {
                _gtkThread = Thread.CurrentThread;
                try { result = func(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            if (!done.Wait(60000))
                throw new TimeoutException("GTK main loop did not answer");
            if (error != null)
                throw new Exception("On the GTK thread", error);
            return result;
        }

        /// <summary>Queues work on the GTK thread without waiting, for work that opens a modal dialog.</summary>
        public static void Post(Action action)
        {
            Gtk.Application.Invoke(delegate { action(); });
        }

        public static void OnGtk(Action action)
        {
            OnGtk(() => { action(); return 0; });
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 40)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!OnGtk(condition))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        /// <summary>Reads a field of any visibility, as the widgets keep their children private.</summary>
        public static T Get<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>Calls a widget's handler as its event would.</summary>
        public static void Call(object owner, string method, params object[] args)
        {
            OnGtk(() => owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(owner, args));
        }

        public static string Label(object owner, string name)
        {
            return OnGtk(() => Get<Gtk.Label>(owner, name).Text);
        }

        public static bool Visible(object owner, string name)
        {
            return OnGtk(() => Get<Gtk.Widget>(owner, name).Visible);
        }

        /// <summary>
        /// Plugs a fresh copy of stubs/usb/NAME.unit, with extra lines that override its values,
        /// and waits until the program has read it.
        /// </summary>
        public static string Plug(string unit, params string[] overrides)
        {
            var info = Get<InfoPanelControl>(Window, "InfoPanel1");
            Unplug();
            var path = Path.Combine(Path.GetTempPath(), "connex-" + Guid.NewGuid().ToString("N") + ".unit");
            File.WriteAllLines(path, File.ReadAllLines(Path.Combine(BaseDir, "units", unit + ".unit")).Concat(overrides));
            Environment.SetEnvironmentVariable("CONNEX_UNIT", path);
            _unitFile = path;
            WaitUntil(() => Get<Gtk.Widget>(info, "ModuleLabel").Visible && Get<Gtk.Label>(info, "ModuleLabel").Text != "Getting data..." && !Api.UpdateInProgress);
            Thread.Sleep(500);
            return path;
        }

        public static string Data(string name)
        {
            return Path.Combine(BaseDir, "data", name);
        }

        public static void Unplug()
        {
            if (_unitFile == null)
                return;
            // a disconnect is not shown while the program is still reading the unit
            WaitUntil(() => !Api.UpdateInProgress);
            File.Delete(_unitFile);
            _unitFile = null;
            WaitUntil(() => Visible(Window, "NoConnectionImage"));
        }

        /// <summary>Answers the modal dialog that is open and returns its message.</summary>
        public static string Answer(Gtk.ResponseType response)
        {
            WaitUntil(() => Gtk.Window.ListToplevels().OfType<Gtk.Dialog>().Any(d => d.Visible));
            return OnGtk(() =>
            {
                var dialog = Gtk.Window.ListToplevels().OfType<Gtk.Dialog>().First(d => d.Visible);
                dialog.Respond(response);
                return (dialog as Gtk.MessageDialog)?.Text;
            });
        }

        /// <summary>Presses OK on the window's confirmation popup once it shows.</summary>
        public static void Approve()
        {
            var popup = Get<ApprovalPopup>(Window, "ReceiversApprovalPopup");
            WaitUntil(() => popup.Visible);
            Call(popup, "OnOkEventboxButtonPressEvent", null, null);
        }

        public static string Popup(int seconds = 40)
        {
            var popup = Get<Popup>(Window, "PopupNotification");
            WaitUntil(() => popup.Visible, seconds);
            var text = OnGtk(() => popup.Text);
            OnGtk(() => popup.Visible = false);
            return text;
        }
    }
}
