/*
 * Gives the tests isolated places to work and ways to drive the launcher form. Paths and keys
 * derive from the test host's home, Reset clears the launcher's shared state, and Folder, Stub and
 * SelfTestKey produce unique names per call so tests never collide. The control helpers walk the
 * form's control tree to find, click and read controls without reaching into its fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the test host's registry and state folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRio.Tests
{
    // HOME and XDG_DATA_HOME of the test host are set by TelviRio.Tests.csproj to tests/bin/home.
    static class Sandbox
    {
        /// <summary>
        /// Must match the folder the launcher uses, since tests read its settings and backups here.
        /// </summary>
        public static readonly string StateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaNix", "RealmLauncher");
        public static readonly string Settings = Path.Combine(StateRoot, "settings.json");
        public static readonly string Backups = Path.Combine(StateRoot, "Backups");
        public const string InstallKey = @"Software\Blizzard Entertainment\Diablo II";

        // Clears what the launcher keeps: the production key, the InstallPath key and its state folder.
        public static void Reset()
        {
            foreach (string key in new[] { GatewayStore.ProductionKey, InstallKey })
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            if (Directory.Exists(StateRoot)) Directory.Delete(StateRoot, true);
        }

        public static string Folder()
        {
            // A GUID name gives each call a new, empty folder.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A copy of the stand-in client that the build put in stubs/Game/bin.
        public static string Stub()
        {
            // Four levels up from the test binaries reaches the folder that holds stubs.
            string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Game", "bin");
            string folder = Folder();
            // Copying every built file brings along the files Validate expects beside the client,
            // such as Storm.dll.
            foreach (string file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return Path.Combine(folder, "Game.exe");
        }

        public static string Arguments(string game)
        {
            string file = Path.Combine(Path.GetDirectoryName(game), "arguments.txt");
            // The client runs on its own, so this polls up to 200 times at 100 ms, about 20
            // seconds, then waits 200 ms more in case the file is still being written.
            for (int i = 0; i < 200 && !File.Exists(file); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(file).Trim();
        }

        public static string SelfTestKey()
        {
            return @"Software\IxlaNix\RealmLauncher\SelfTest-" + Guid.NewGuid().ToString("N");
        }

        public static void Set(string key, object value, RegistryValueKind kind)
        {
            using (var opened = Registry.CurrentUser.CreateSubKey(key))
                opened.SetValue(GatewayStore.ProductionValue, value, kind);
        }

        public static LauncherForm Shown()
        {
            var form = new LauncherForm();
            form.Show();
            // DoEvents lets the Shown event and its handlers run before the test inspects the
            // form.
            Application.DoEvents();
            return form;
        }

        public static T[] All<T>(Control root) where T : Control
        {
            // Depth first: each control comes before its own children, in Controls order.
            return root.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c))).ToArray();
        }

        public static void Click(Form form, string text)
        {
            All<Button>(form).Single(b => b.Text == text).PerformClick();
            // DoEvents runs any work the click posted before the test asserts.
            Application.DoEvents();
        }

        public static string Status(Form form)
        {
            // The status is taken to be the last label in tree order.
            return All<Label>(form).Last().Text;
        }

        public static string[] Items(Form form)
        {
            // Single throws unless the form holds exactly one list box.
            return All<ListBox>(form).Single().Items.Cast<string>().ToArray();
        }
    }
}
