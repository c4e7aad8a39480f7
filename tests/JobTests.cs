/*
 * Drives the launcher form and its helpers through each user action: loading the game path,
 * listing gateways, checking the chosen client, adding the gateway, playing and restoring. Each
 * test starts from a cleared registry and state folder, builds its inputs with the Sandbox
 * helpers, then reads the outcome back through the form's controls, the settings file or the
 * registry.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TelviRio.Tests
{
    // One test for each job of shared/jobs.md, but for job 7 (the portal), which cannot run under this Mono.
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one and no
        /// test sees keys or settings left by another.
        /// </summary>
        public JobTests() { Sandbox.Reset(); }

        [Fact]
        public void StartFillsTheGamePathFromSettingsElseTheInstallPath()
        {
            // With no settings file the form must fall back to the InstallPath value, and the
            // expected text is the Game.exe inside that folder, which is the path Stub returned.
            string game = Sandbox.Stub();
            using (var key = Registry.CurrentUser.CreateSubKey(Sandbox.InstallKey))
                key.SetValue("InstallPath", Path.GetDirectoryName(game));
            using (var form = new LauncherForm())
                Assert.Equal(game, Sandbox.All<TextBox>(form).Single().Text);

            // A settings file then wins over the registry: its path is shown, and Silent ticks the
            // second box while the first stays clear.
            JsonFile.Write(Sandbox.Settings, new Preferences { GamePath = "/elsewhere/Game.exe", Silent = true });
            using (var form = new LauncherForm())
            {
                Assert.Equal("/elsewhere/Game.exe", Sandbox.All<TextBox>(form).Single().Text);
                Assert.Equal(new[] { false, true }, Sandbox.All<CheckBox>(form).Select(c => c.Checked));
            }
        }

        [Fact]
        public void ShownAndRefreshListTheGateways()
        {
            using (var form = Sandbox.Shown())
            {
                Assert.Equal(new[] { "При добавлении будут сохранены стандартные серверы Battle.net." }, Sandbox.Items(form));
                // The value is written behind the form's back, so only the refresh button can show
                // it; the IxlaNix entry gets a star and the others are indented.
                Sandbox.Set(GatewayStore.ProductionKey, new[] { "1009", "01", "gateway.example", "-3", "IxlaNix", "asia.battle.net", "-9", "Asia" }, RegistryValueKind.MultiString);
                Sandbox.Click(form, "Обновить список");
                Assert.Equal(new[] { "★ IxlaNix — gateway.example", "   Asia — asia.battle.net" }, Sandbox.Items(form));
            }
        }

        [Fact]
        public void ChooseAcceptsTheStandInClient()
        {
            string game = Sandbox.Stub();
            Assert.Equal(game, GameClient.Validate(game));
        }

        [Fact]
        public void AddPutsOursFirstAfterABackupAndOnlyOnce()
        {
            using (var form = Sandbox.Shown())
            {
                Sandbox.Click(form, "Добавить IxlaNix");
                Assert.Equal("IxlaNix добавлен первым. Исходный список сохранён в резервной копии.", Sandbox.Status(form));
                Assert.Equal("★ IxlaNix — gateway.example", Sandbox.Items(form)[0]);
                // Five items means ours plus the four entries the list held before.
                Assert.Equal(5, Sandbox.Items(form).Length);
                // Exactly one backup file exists, and its path is the one saved as LastBackup.
                string backup = Directory.GetFiles(Sandbox.Backups).Single();
                Assert.Equal(backup, JsonFile.Read<Preferences>(Sandbox.Settings).LastBackup);

                // A second add finds ours already first and makes no further backup.
                Sandbox.Click(form, "Добавить IxlaNix");
                Assert.Equal("IxlaNix уже первый в списке.", Sandbox.Status(form));
                Assert.Single(Directory.GetFiles(Sandbox.Backups));
            }
        }

        [Fact]
        public void PlayAddsTheGatewayAndStartsTheClientWithTheBoxes()
        {
            string game = Sandbox.Stub();
            JsonFile.Write(Sandbox.Settings, new Preferences { GamePath = game, Windowed = true, Silent = true });
            using (var form = Sandbox.Shown())
            {
                Sandbox.Click(form, "Играть");
                // Windowed and Silent become -w and -ns, in that order.
                Assert.Equal("-w -ns", Sandbox.Arguments(game));
                Assert.Equal("★ IxlaNix — gateway.example", Sandbox.Items(form)[0]);
                // Playing also keeps the chosen path in the settings file.
                Assert.Equal(game, JsonFile.Read<Preferences>(Sandbox.Settings).GamePath);
            }
        }

        [Fact]
        public void RestoreDeletesAValueThatDidNotExist()
        {
            // A fresh self-test key has no value, so Restore must delete what Apply wrote rather
            // than leave an empty list behind.
            var store = new GatewayStore(Sandbox.SelfTestKey(), Sandbox.Folder());
            store.Restore(store.Apply());
            Assert.False(store.Read().Exists);
        }
    }
}
