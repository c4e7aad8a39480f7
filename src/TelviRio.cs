/*
 * Edits the current user's gateway multi-string registry value so that the launcher's own gateway
 * triple comes first while the user's other entries are kept, and writes a JSON backup before each
 * change so the change can be reversed. GatewayList defines the flat list format and hashes a
 * snapshot. GatewayStore reads the value, writes only while it still matches the hash it was based
 * on, and rechecks the result afterwards. LauncherForm routes every button through Guard, which
 * turns any exception into a status line and a dialog. GameClient checks the chosen executable and
 * its folder, refuses to continue while a matching game process runs, and starts the game. Program
 * allows one launcher per session through a named mutex.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelviRio
{
    /// <summary>
    /// Lists are flat string arrays: two header entries, then one triple per gateway, where the
    /// first member of a triple is the host and the third is the label shown in RefreshList.
    /// </summary>
    public static class GatewayList
    {
        public const string Host = "gateway.example";
        public const string Label = "IxlaNix";

        /// <summary>
        /// Used by First when the registry holds no value; 14 entries = 2 header entries + 4
        /// triples.
        /// </summary>
        public static string[] Defaults()
        {
            return new[]
            {
                "1009", "01", "uswest.battle.net", "8", "U.S. West",
                "useast.battle.net", "6", "U.S. East",
                "asia.battle.net", "-9", "Asia",
                "europe.battle.net", "-1", "Europe"
            };
        }

        /// <summary>
        /// The count must be 2 to 770 and a multiple of three after the header, so every triple is
        /// complete: 14 passes (12 = 4×3), 13 fails. Each entry must be non-empty, at most 512
        /// chars and free of control characters, which also rules out NUL; REG_MULTI_SZ separates
        /// its entries with NULs. Callers run this before writing, so a bad list throws and the
        /// registry keeps its old value.
        /// </summary>
        public static void Validate(string[] values)
        {
            if (values == null || values.Length < 2 || values.Length > 770 || (values.Length - 2) % 3 != 0)
                throw new InvalidDataException("Список серверов имеет неизвестный формат. Он оставлен без изменений.");
            foreach (string value in values)
                if (string.IsNullOrEmpty(value) || value.Length > 512 || value.Any(char.IsControl))
                    throw new InvalidDataException("Список серверов содержит некорректную запись. Он оставлен без изменений.");
        }

        /// <summary>
        /// Ignores case and one or more trailing dots, so "GATEWAY.EXAMPLE." matches Host. The host
        /// must be non-null; validated lists guarantee this.
        /// </summary>
        public static bool IsOurs(string host)
        {
            return string.Equals(host.TrimEnd('.'), Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps header entry 0, replaces entry 1 with "01", puts our triple first, then copies the
        /// other triples in their original order and drops any triple whose host already matches.
        /// Repeated calls therefore never duplicate our entry, and an existing entry lower down
        /// moves to the front. With the 14 default entries the result has 17. The output check
        /// throws when adding the triple would take the count past 770.
        /// </summary>
        public static string[] First(string[] original)
        {
            string[] source = original ?? Defaults();
            Validate(source);
            var updated = new List<string> { source[0], "01", Host, "-3", Label };
            for (int i = 2; i < source.Length; i += 3)
            {
                if (!IsOurs(source[i]))
                {
                    updated.Add(source[i]);
                    updated.Add(source[i + 1]);
                    updated.Add(source[i + 2]);
                }
            }
            Validate(updated.ToArray());
            return updated.ToArray();
        }

        /// <summary>
        /// Serialises the pair [exists, values] to JSON and returns the lowercase hex SHA-256,
        /// which is 64 chars. A missing value (false, null) hashes differently from any list, and a
        /// change in order, case or content changes the hash.
        /// </summary>
        public static string Fingerprint(bool exists, string[] values)
        {
            var serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(new object[] { exists, values });
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "").ToLowerInvariant();
        }
    }

    public sealed class Snapshot
    {
        public bool Exists { get; set; }
        public string[] Values { get; set; }
        /// <summary>
        /// Recomputed on each access from the current properties.
        /// </summary>
        public string Hash { get { return GatewayList.Fingerprint(Exists, Values); } }
    }

    /// <summary>
    /// Written once per Apply. Restore recomputes both hashes to detect an edited file and accepts
    /// only Schema 1.
    /// </summary>
    public sealed class Backup
    {
        public int Schema { get; set; }
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public bool BeforeExists { get; set; }
        public string[] Before { get; set; }
        public string[] After { get; set; }
        public string BeforeHash { get; set; }
        public string AfterHash { get; set; }
        public string CreatedUtc { get; set; }
    }

    public static class JsonFile
    {
        /// <summary>
        /// Rejects files over 1 MiB before reading and applies the same cap, plus a nesting limit
        /// of 16, to the parser. Callers handle a null result.
        /// </summary>
        public static T Read<T>(string path)
        {
            if (new FileInfo(path).Length > 1048576)
                throw new InvalidDataException("Файл слишком большой.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 16 };
            return serializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Writes UTF-8 without a BOM to a uniquely named temp file beside the target and flushes
        /// it to disk. It then swaps the file into place, so a reader sees either the old file or
        /// the whole new one.
        /// </summary>
        public static void Write(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew throws instead of overwriting if the temp name already exists.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(value));
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, so a first write uses Move instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                // Removes the temp file only when the swap failed and left it behind.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    public sealed class GatewayStore
    {
        public const string ProductionKey = @"Software\Battle.net\Configuration";
        public const string ProductionValue = "Diablo II Battle.net Gateways";
        readonly string keyPath;
        readonly string backupRoot;

        public GatewayStore(string key, string backups)
        {
            // Any key other than the production key or one under the SelfTest- prefix throws, so
            // the store cannot be pointed at other registry locations.
            if (key != ProductionKey && !key.StartsWith(@"Software\IxlaNix\RealmLauncher\SelfTest-", StringComparison.Ordinal))
                throw new ArgumentException("Unexpected gateway key");
            keyPath = key;
            // Normalised here so that Restore compares against a full path.
            backupRoot = Path.GetFullPath(backups);
        }

        public Snapshot Read()
        {
            // Reads and writes both use the 32-bit view, so they address the same value on 64-bit
            // Windows.
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            using (var key = hive.OpenSubKey(keyPath, false))
            {
                // The value name is matched case-insensitively. A missing key or value gives
                // Exists = false with null Values, which First replaces with the defaults.
                if (key == null || !key.GetValueNames().Any(n => string.Equals(n, ProductionValue, StringComparison.OrdinalIgnoreCase)))
                    return new Snapshot { Exists = false, Values = null };
                // A value of another kind throws and is left as it is.
                if (key.GetValueKind(ProductionValue) != RegistryValueKind.MultiString)
                    throw new InvalidDataException("Значение серверов не REG_MULTI_SZ. Оно оставлено без изменений.");
                string[] values = key.GetValue(ProductionValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string[];
                GatewayList.Validate(values);
                return new Snapshot { Exists = true, Values = values };
            }
        }

        /// <summary>
        /// Guards against races in two steps. Before writing, the current value must hash to
        /// expectedHash. After writing, a fresh read must hash to what was just written. When
        /// exists is false the value is deleted, and a value that is already missing is tolerated.
        /// </summary>
        void Write(bool exists, string[] values, string expectedHash)
        {
            if (Read().Hash != expectedHash)
                throw new IOException("Список серверов изменился. Обновите окно и повторите действие.");
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            using (var key = hive.CreateSubKey(keyPath))
            {
                if (exists) key.SetValue(ProductionValue, values, RegistryValueKind.MultiString);
                else key.DeleteValue(ProductionValue, false);
                key.Flush();
            }
            // A mismatch here means something changed the value after our write. The backup stays
            // on disk and nothing is rolled back.
            if (Read().Hash != GatewayList.Fingerprint(exists, values))
                throw new IOException("Список был изменён другим приложением. Резервная копия сохранена; автоматический откат не выполнялся.");
        }

        // Returns the path of the newly-created backup, or null when nothing changed.
        public string Apply()
        {
            Snapshot before = Read();
            string[] updated = GatewayList.First(before.Values);
            // Returns without a backup only when the value exists and already equals the rebuilt
            // list. A missing value always goes on to a write.
            if (before.Exists && before.Values.SequenceEqual(updated)) return null;

            var backup = new Backup
            {
                Schema = 1,
                KeyPath = keyPath,
                ValueName = ProductionValue,
                BeforeExists = before.Exists,
                Before = before.Values,
                After = updated,
                BeforeHash = before.Hash,
                AfterHash = GatewayList.Fingerprint(true, updated),
                CreatedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            };
            // The timestamp with milliseconds makes names sort by time, and the GUID keeps two
            // backups in the same millisecond apart.
            string path = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json");
            // The backup is saved before the registry changes. If saving fails, the exception
            // stops Apply before the write.
            JsonFile.Write(path, backup);
            // Passing before.Hash makes Write abort if the value changed after it was read at the
            // top of Apply.
            Write(true, updated, before.Hash);
            return path;
        }

        public void Restore(string path)
        {
            string candidate = Path.GetFullPath(path);
            // Only .json files directly inside the backup root are accepted. The directory
            // comparison ignores case; the extension comparison does not, so ".JSON" is rejected.
            if (!string.Equals(Path.GetDirectoryName(candidate), backupRoot, StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(candidate) != ".json")
                throw new InvalidDataException("Выберите резервную копию этого лаунчера.");

            Backup backup = JsonFile.Read<Backup>(candidate);
            // The backup must belong to this store's key and value name.
            if (backup == null || backup.Schema != 1 || backup.KeyPath != keyPath || backup.ValueName != ProductionValue)
                throw new InvalidDataException("Резервная копия относится к другому списку серверов.");
            GatewayList.Validate(backup.After);
            // A backup taken when the value was missing must have a null Before, so restoring it
            // deletes the value.
            if (backup.BeforeExists) GatewayList.Validate(backup.Before); else if (backup.Before != null) throw new InvalidDataException("Некорректная исходная копия.");
            // The hashes are recomputed from the stored lists, so any edit to Before, After or
            // BeforeExists is detected.
            if (backup.BeforeHash != GatewayList.Fingerprint(backup.BeforeExists, backup.Before)
                || backup.AfterHash != GatewayList.Fingerprint(true, backup.After))
                throw new InvalidDataException("Контрольная сумма резервной копии не совпадает.");
            // The registry must still hold exactly what Apply wrote. Later changes stop the
            // restore instead of being overwritten.
            if (Read().Hash != backup.AfterHash)
                throw new IOException("После добавления IxlaNix список менялся. Чтобы не затереть изменения, восстановление остановлено.");
            Write(backup.BeforeExists, backup.Before, backup.AfterHash);
        }
    }

    public static class GameClient
    {
        public static string Validate(string path)
        {
            string full = Path.GetFullPath(path);
            string name = Path.GetFileName(full);
            if (!File.Exists(full) || !string.Equals(name, "Game.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Выберите Game.exe из установленной Diablo II: Lord of Destruction 1.13c.");
            var version = FileVersionInfo.GetVersionInfo(full);
            if (version.FileMajorPart != 1 || version.FileMinorPart != 0 || version.FileBuildPart != 13 || version.FilePrivatePart != 60)
                throw new InvalidDataException("Для IxlaNix нужен клиент LoD 1.13c. Файлы выбранной игры не изменены.");
            string directory = Path.GetDirectoryName(full);
            foreach (string required in new[] { "D2Client.dll", "D2Game.dll", "Storm.dll", "d2exp.mpq" })
                if (!File.Exists(Path.Combine(directory, required)))
                    throw new InvalidDataException("Неполная папка LoD: отсутствует " + required);
            return full;
        }

        public static void RequireClosed()
        {
            // Only processes named Game whose executable folder contains D2Client.dll block, so
            // unrelated programs with that name are ignored. Each Process is disposed as the loop
            // moves on.
            foreach (Process process in Process.GetProcessesByName("Game"))
            using (process)
            {
                try
                {
                    // MainModule can throw Win32Exception, for example when access is denied. Such
                    // a process is treated as running the game.
                    string directory = Path.GetDirectoryName(process.MainModule.FileName);
                    if (File.Exists(Path.Combine(directory, "D2Client.dll")))
                        throw new InvalidOperationException("Сначала сохранитесь и закройте Diablo II, чтобы клиент не перезаписал список серверов.");
                }
                catch (Win32Exception)
                {
                    throw new InvalidOperationException("Обнаружен запущенный Game.exe. Закройте игровой клиент перед изменением серверов.");
                }
            }
        }

        /// <summary>
        /// Revalidates the path. The flags give "-w -ns" with both options set and "" with neither.
        /// The working directory is the game folder, and the executable is started directly rather
        /// than through the shell.
        /// </summary>
        public static void Launch(string path, bool windowed, bool silent)
        {
            string game = Validate(path);
            var info = new ProcessStartInfo
            {
                FileName = game,
                WorkingDirectory = Path.GetDirectoryName(game),
                Arguments = (windowed ? "-w " : "") + (silent ? "-ns" : ""),
                UseShellExecute = false
            };
            Process.Start(info);
        }
    }

    public sealed class Preferences
    {
        public string GamePath { get; set; }
        public bool Windowed { get; set; }
        public bool Silent { get; set; }
        /// <summary>
        /// The path of the latest backup, used to preselect the file in the Restore dialog.
        /// </summary>
        public string LastBackup { get; set; }
    }

    public sealed class LauncherForm : Form
    {
        /// <summary>
        /// Settings and backups live under the user's local application data folder.
        /// </summary>
        readonly string stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaNix", "RealmLauncher");
        string ConfigPath { get { return Path.Combine(stateRoot, "settings.json"); } }
        string BackupRoot { get { return Path.Combine(stateRoot, "Backups"); } }
        GatewayStore store;
        Preferences preferences;
        readonly TextBox game = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        readonly CheckBox windowed = new CheckBox { Text = "Оконный режим", Checked = true, AutoSize = true };
        readonly CheckBox silent = new CheckBox { Text = "Без звука", AutoSize = true };
        readonly ListBox gateways = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new Padding(0, 8, 0, 0) };

        public LauncherForm()
        {
            Text = "IxlaNix · Diablo II";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(640, 560);
            Size = new Size(720, 610);
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(22, 27, 28);
            ForeColor = Color.Gainsboro;
            AutoScaleMode = AutoScaleMode.Dpi;
            store = new GatewayStore(GatewayStore.ProductionKey, BackupRoot);
            preferences = new Preferences { Windowed = true };
            // Unreadable settings keep the defaults (Windowed on) and show a message. A file that
            // deserialises to null also keeps the defaults.
            try
            {
                if (File.Exists(ConfigPath))
                    preferences = JsonFile.Read<Preferences>(ConfigPath) ?? preferences;
            }
            catch (Exception)
            {
                status.Text = "Не удалось прочитать настройки. Выберите папку игры заново.";
            }
            // An empty saved path falls back to FindGame, which can return "".
            game.Text = string.IsNullOrWhiteSpace(preferences.GamePath) ? FindGame() : preferences.GamePath;
            windowed.Checked = preferences.Windowed;
            silent.Checked = preferences.Silent;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 9 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
            foreach (int height in new[] { 48, 46, 34, 38, 28, 126, 44, 40, 60 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

            var title = new Label { Text = "IXLANIX", Font = new Font("Georgia", 25), ForeColor = Color.FromArgb(218, 190, 119), Dock = DockStyle.Fill };
            layout.Controls.Add(title, 0, 0);
            layout.SetColumnSpan(title, 2);
            var detail = new Label { Text = "Diablo II: Lord of Destruction · 1.13c\nIxlaNix будет первым. Ваши остальные серверы сохранятся.", Dock = DockStyle.Fill };
            layout.Controls.Add(detail, 0, 1);
            layout.SetColumnSpan(detail, 2);

            layout.Controls.Add(game, 0, 2);
            layout.Controls.Add(Button("Выбрать…", Browse), 1, 2);
            var options = new FlowLayoutPanel { Dock = DockStyle.Fill };
            options.Controls.Add(windowed); options.Controls.Add(silent);
            layout.Controls.Add(options, 0, 3); layout.SetColumnSpan(options, 2);
            var listLabel = new Label { Text = "Текущий список серверов", Dock = DockStyle.Fill, Padding = new Padding(0, 9, 0, 0) };
            layout.Controls.Add(listLabel, 0, 4); layout.SetColumnSpan(listLabel, 2);
            gateways.BackColor = Color.FromArgb(13, 18, 19);
            gateways.ForeColor = Color.Gainsboro;
            layout.Controls.Add(gateways, 0, 5); layout.SetColumnSpan(gateways, 2);

            var primary = new FlowLayoutPanel { Dock = DockStyle.Fill };
            primary.Controls.Add(Button("Добавить IxlaNix", AddServer));
            primary.Controls.Add(Button("Играть", Play));
            primary.Controls.Add(Button("Обновить список", RefreshList));
            layout.Controls.Add(primary, 0, 6); layout.SetColumnSpan(primary, 2);
            var secondary = new FlowLayoutPanel { Dock = DockStyle.Fill };
            secondary.Controls.Add(Button("Восстановить список", Restore));
            secondary.Controls.Add(Button("Портал и регистрация", OpenPortal));
            layout.Controls.Add(secondary, 0, 7); layout.SetColumnSpan(secondary, 2);
            layout.Controls.Add(status, 0, 8); layout.SetColumnSpan(status, 2);
            Controls.Add(layout);
            // The first list load runs once the form is shown, so a read error reaches Guard and
            // its dialog has a visible owner.
            Shown += delegate { Guard(RefreshList); };
        }

        /// <summary>
        /// Creates a styled button whose click handler runs the action through Guard.
        /// </summary>
        Button Button(string title, Action action)
        {
            var button = new Button
            {
                Text = title,
                AutoSize = true,
                Height = 34,
                MinimumSize = new Size(105, 34),
                Padding = new Padding(8, 2, 8, 2),
                BackColor = Color.FromArgb(48, 49, 40),
                ForeColor = Color.FromArgb(235, 216, 163),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(111, 99, 66) }
            };
            button.Click += delegate { Guard(action); };
            return button;
        }

        /// <summary>
        /// Catches every exception, shows its message in the status line and a dialog, and does not
        /// rethrow. Steps completed before the failure stay done: if Play's launch fails, the
        /// registry change from AddServer remains.
        /// </summary>
        void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                MessageBox.Show(this, ex.Message, "IxlaNix", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Stores the text box contents as GamePath without validating them, then writes the
        /// settings atomically.
        /// </summary>
        void Save()
        {
            preferences.GamePath = game.Text;
            preferences.Windowed = windowed.Checked;
            preferences.Silent = silent.Checked;
            JsonFile.Write(ConfigPath, preferences);
        }

        void Browse()
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Выберите Game.exe из Diablo II LoD 1.13c",
                Filter = "Diablo II Game.exe|Game.exe",
                CheckFileExists = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Validate throws before Text is assigned, so a rejected choice leaves the
                // previous path and the saved settings unchanged.
                game.Text = GameClient.Validate(dialog.FileName);
                Save();
                status.Text = "Клиент LoD 1.13c выбран. Файлы игры не изменены.";
            }
        }

        void AddServer()
        {
            GameClient.RequireClosed();
            string backup = store.Apply();
            // LastBackup is updated and saved only when Apply actually created a backup.
            if (backup != null) { preferences.LastBackup = backup; Save(); }
            RefreshList();
            status.Text = backup == null ? "IxlaNix уже первый в списке." : "IxlaNix добавлен первым. Исходный список сохранён в резервной копии.";
        }

        void Play()
        {
            // Validation comes first, so a bad path stops Play before the registry is touched.
            // AddServer repeats the running-game check.
            string game = GameClient.Validate(this.game.Text);
            GameClient.RequireClosed();
            AddServer();
            // Saves the checkbox states even when AddServer made no backup and skipped its own
            // save.
            Save();
            GameClient.Launch(game, windowed.Checked, silent.Checked);
            status.Text = "Игра запущена. Нажмите Battle.net и войдите в игровой аккаунт IxlaNix.";
        }

        void RefreshList()
        {
            // Read runs before Clear, so an invalid value throws and the old items stay on screen.
            Snapshot snapshot = store.Read();
            gateways.Items.Clear();
            if (!snapshot.Exists)
            {
                gateways.Items.Add("При добавлении будут сохранены стандартные серверы Battle.net.");
                return;
            }
            // Walks the triples from index 2, shows the label (i+2) and host (i), and stars our
            // own gateway.
            for (int i = 2; i < snapshot.Values.Length; i += 3)
                gateways.Items.Add((GatewayList.IsOurs(snapshot.Values[i]) ? "★ " : "   ") + snapshot.Values[i + 2] + " — " + snapshot.Values[i]);
        }

        void Restore()
        {
            GameClient.RequireClosed();
            string initial = preferences.LastBackup;
            using (var dialog = new OpenFileDialog
            {
                Title = "Резервная копия списка серверов",
                Filter = "IxlaNix backup|*.json",
                InitialDirectory = BackupRoot,
                CheckFileExists = true
            })
            {
                // Preselects the last backup by file name inside BackupRoot. File.Exists returns
                // false for a null path, so nothing is preselected before the first backup.
                if (File.Exists(initial)) dialog.FileName = Path.GetFileName(initial);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The store enforces the directory, extension, key and hash checks, so picking a
                // file elsewhere in the dialog still fails.
                store.Restore(dialog.FileName);
            }
            RefreshList();
            status.Text = "Исходный список восстановлен. Другие настройки игры не менялись.";
        }

        void OpenPortal()
        {
            // Shell execution opens the address in the user's default handler.
            Process.Start(new ProcessStartInfo { FileName = "https://gateway.example/pvpgn/", UseShellExecute = true });
        }

        static string FindGame()
        {
            // Tries the current user before the machine, and the 32-bit view before the 64-bit
            // view. The first InstallPath that contains Game.exe wins, and hives that throw
            // SecurityException are skipped.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var key = root.OpenSubKey(@"Software\Blizzard Entertainment\Diablo II"))
                    {
                        string path = key == null ? null : key.GetValue("InstallPath") as string;
                        if (!string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "Game.exe")))
                            return Path.Combine(path, "Game.exe");
                    }
                }
                catch (System.Security.SecurityException) { }
            // Falls back to Game.exe beside the launcher, otherwise returns an empty string.
            string nearby = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe");
            return File.Exists(nearby) ? nearby : "";
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool created;
            // The Local\ prefix limits the mutex to the current session. The using block keeps it
            // held while Application.Run is active, and created is false when another launcher
            // already owns it.
            using (new Mutex(true, @"Local\IxlaNixRealmLauncher", out created))
            {
                if (!created)
                {
                    MessageBox.Show("Лаунчер IxlaNix уже открыт.");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherForm());
            }
        }
    }
}
