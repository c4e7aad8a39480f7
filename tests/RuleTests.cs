/*
 * Checks each helper's rules on its own: the gateway list layout and how it is rewritten, the
 * registry store with its backups, the client checks and launch, and JSON reading and writing.
 * Registry tests use a fresh SelfTestKey and Folder per test, so they never touch the production
 * key or each other's backups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TelviRio.Tests
{
    public class GatewayListRules
    {
        [Fact]
        public void FirstPutsOursFirstKeepsTheHeaderAndDropsOldCopies()
        {
            // One copy of our host differs in case and has a trailing dot, yet both copies are
            // dropped, so the match ignores case and the final dot; the first header value stays
            // 1010, the second becomes 01, and our triple goes first.
            var source = new[] { "1010", "02", "a.example", "1", "A", "GATEWAY.EXAMPLE.", "-3", "Old", "b.example", "2", "B", "gateway.example", "0", "Older" };
            Assert.Equal(new[] { "1010", "01", "gateway.example", "-3", "IxlaNix", "a.example", "1", "A", "b.example", "2", "B" }, GatewayList.First(source));
        }

        [Fact]
        public void FirstStartsAMissingValueFromTheStockGateways()
        {
            // A null value yields the two header values and our triple, five in all, then the
            // default list without its two header values.
            Assert.Equal(GatewayList.Defaults().Skip(2), GatewayList.First(null).Skip(5));
        }

        [Fact]
        public void FirstRefusesRatherThanCutsAListPast770()
        {
            // Two header values plus 256 triples make 770 values, which Validate accepts; adding
            // our triple would pass that count, so First throws instead of dropping an entry.
            var full = new List<string> { "1009", "01" };
            for (int i = 0; i < 256; i++) full.AddRange(new[] { "h" + i + ".example", "0", "H" + i });
            GatewayList.Validate(full.ToArray());
            Assert.Throws<InvalidDataException>(() => GatewayList.First(full.ToArray()));
        }

        [Fact]
        public void ValidateRefusesABadLayoutOrEntry()
        {
            // Each case breaks one rule: a lone header value, a triple cut short, an empty entry,
            // an entry of 513 characters, and an entry holding a tab.
            foreach (var values in new[] { new[] { "1009" }, new[] { "1009", "01", "a.example" }, new[] { "1009", "" }, new[] { "1009", new string('x', 513) }, new[] { "1009", "0\t1" } })
                Assert.Throws<InvalidDataException>(() => GatewayList.Validate(values));
        }

        [Fact]
        public void FingerprintTellsAMissingValueFromAnEmptyListAndKeepsBoundaries()
        {
            // A missing value must differ from an empty list, and lists with the same joined text
            // must differ, so the fingerprint cannot simply concatenate entries.
            Assert.NotEqual(GatewayList.Fingerprint(false, null), GatewayList.Fingerprint(true, new string[0]));
            Assert.NotEqual(GatewayList.Fingerprint(true, new[] { "ab", "c" }), GatewayList.Fingerprint(true, new[] { "a", "bc" }));
        }
    }

    public class GatewayStoreRules
    {
        /// <summary>
        /// Two header values and one gateway triple, used as a list already present in the
        /// registry.
        /// </summary>
        static readonly string[] Listed = { "1009", "02", "asia.battle.net", "-9", "Asia" };

        [Fact]
        public void ApplyWritesNoListWithoutItsBackup()
        {
            // A plain file where the backup folder should be makes the backup fail; the value must
            // still be absent, so Apply writes the backup before the list.
            string blocked = Path.Combine(Sandbox.Folder(), "Backups");
            File.WriteAllText(blocked, "");
            var store = new GatewayStore(Sandbox.SelfTestKey(), blocked);
            Assert.ThrowsAny<IOException>(() => store.Apply());
            Assert.False(store.Read().Exists);
        }

        [Fact]
        public void RestoreBringsBackAListThatExisted()
        {
            string key = Sandbox.SelfTestKey();
            Sandbox.Set(key, Listed, RegistryValueKind.MultiString);
            var store = new GatewayStore(key, Sandbox.Folder());
            // Apply returns the backup path that Restore takes.
            store.Restore(store.Apply());
            Assert.Equal(Listed, store.Read().Values);
        }

        [Fact]
        public void RestoreRefusesAForeignOrAlteredBackupAndALaterChange()
        {
            string key = Sandbox.SelfTestKey(), backups = Sandbox.Folder();
            var store = new GatewayStore(key, backups);
            string path = store.Apply();
            Func<Action<Backup>, string> altered = change =>
            {
                var backup = JsonFile.Read<Backup>(path);
                change(backup);
                string copy = Path.Combine(backups, Guid.NewGuid().ToString("N") + ".json");
                JsonFile.Write(copy, backup);
                return copy;
            };
            // The same backup copied to another folder is refused, as is the original when
            // restored through a store on another key, so a backup is bound to both.
            string elsewhere = Path.Combine(Sandbox.Folder(), Path.GetFileName(path));
            File.Copy(path, elsewhere);
            Assert.Throws<InvalidDataException>(() => store.Restore(elsewhere));
            Assert.Throws<InvalidDataException>(() => new GatewayStore(Sandbox.SelfTestKey(), backups).Restore(path));
            // altered saves an edited copy in the same folder; a changed schema number or a
            // changed After entry is refused.
            Assert.Throws<InvalidDataException>(() => store.Restore(altered(backup => backup.Schema = 2)));
            Assert.Throws<InvalidDataException>(() => store.Restore(altered(backup => backup.After[4] = "Changed")));

            // Once the value changes after Apply, Restore throws IOException and leaves the newer
            // list in place, so it only restores over the state Apply wrote.
            Sandbox.Set(key, Listed, RegistryValueKind.MultiString);
            Assert.Throws<IOException>(() => store.Restore(path));
            Assert.Equal(Listed, store.Read().Values);
        }

        [Fact]
        public void ReadRefusesAValueOfAnotherKind()
        {
            string key = Sandbox.SelfTestKey();
            // A plain string where a multi-string is expected.
            Sandbox.Set(key, "1009", RegistryValueKind.String);
            Assert.Throws<InvalidDataException>(() => new GatewayStore(key, Sandbox.Folder()).Read());
        }
    }

    public class GameClientRules
    {
        [Fact]
        public void ValidateRefusesAnotherNameOrVersionOrAMissingCompanion()
        {
            // A correct file under another name is refused.
            string game = Sandbox.Stub(), renamed = Path.Combine(Path.GetDirectoryName(game), "Other.exe");
            File.Copy(game, renamed);
            Assert.Throws<InvalidDataException>(() => GameClient.Validate(renamed));

            string other = Sandbox.Stub();
            // The test assembly copied over Game.exe keeps the name but not the version, and the
            // message names the expected version.
            File.Copy(typeof(GameClient).Assembly.Location, other, true);
            Assert.Contains("1.13c", Assert.Throws<InvalidDataException>(() => GameClient.Validate(other)).Message);

            // Removing a file beside the client makes Validate name it in its message.
            File.Delete(Path.Combine(Path.GetDirectoryName(game), "Storm.dll"));
            Assert.Contains("Storm.dll", Assert.Throws<InvalidDataException>(() => GameClient.Validate(game)).Message);
        }

        [Fact]
        public void RequireClosedRefusesWhileTheClientRuns()
        {
            // A copy of sleep named Game, with D2Client.dll beside it, runs for thirty seconds;
            // while it runs RequireClosed must throw, and the finally kills it so later tests see
            // no running client.
            string folder = Sandbox.Folder(), game = Path.Combine(folder, "Game");
            File.Copy("/bin/sleep", game);
            File.WriteAllText(Path.Combine(folder, "D2Client.dll"), "");
            using (var process = Process.Start(game, "30"))
                try { Assert.Throws<InvalidOperationException>(() => GameClient.RequireClosed()); }
                finally { process.Kill(); process.WaitForExit(); }
        }

        [Fact]
        public void LaunchPassesOnlyTheTickedSwitches()
        {
            string game = Sandbox.Stub();
            // False then true gives only -ns, the switch of the second box.
            GameClient.Launch(game, false, true);
            Assert.Equal("-ns", Sandbox.Arguments(game));
        }
    }

    public class JsonFileRules
    {
        [Fact]
        public void ReadReadsBackWhatWriteWroteOverAnOldFile()
        {
            // The state folder does not exist yet, so Write must create it.
            string path = Path.Combine(Sandbox.Folder(), "state", "settings.json");
            JsonFile.Write(path, new Preferences { GamePath = "old" });
            JsonFile.Write(path, new Preferences { GamePath = "new", Silent = true });
            var read = JsonFile.Read<Preferences>(path);
            Assert.Equal(new object[] { "new", true }, new object[] { read.GamePath, read.Silent });
            // One file left in the folder means nothing else written on the way remains.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
        }

        [Fact]
        public void ReadRefusesAFileOverOneMebibyte()
        {
            string path = Path.Combine(Sandbox.Folder(), "big.json");
            // A quoted string of 1048576 characters is 1048578 bytes, just over one mebibyte, and
            // must be refused.
            File.WriteAllText(path, "\"" + new string('x', 1048576) + "\"");
            Assert.Throws<InvalidDataException>(() => JsonFile.Read<string>(path));
        }

        [Fact]
        public void AnUnreadableSettingsFileLeavesTheFormOnItsDefaults()
        {
            Sandbox.Reset();
            Directory.CreateDirectory(Sandbox.StateRoot);
            // Broken JSON makes the form report it and keep its defaults: an empty path, the first
            // box ticked and the second clear.
            File.WriteAllText(Sandbox.Settings, "{not json");
            using (var form = new LauncherForm())
            {
                Assert.Equal("Не удалось прочитать настройки. Выберите папку игры заново.", Sandbox.Status(form));
                Assert.Equal("", Sandbox.All<TextBox>(form).Single().Text);
                Assert.Equal(new[] { true, false }, Sandbox.All<CheckBox>(form).Select(c => c.Checked));
            }
        }
    }
}
