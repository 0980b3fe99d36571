/*
 * Lists recent launch-diagnostics report directories, shows the selected report's summary and
 * whether it has a minidump, and exports a report as a ZIP. Reload fills _paths and the combo box
 * in the same order, so a combo index maps directly to a directory, and every handler depends on
 * that pairing. Collecting, exporting and the Windows dump setup run asynchronously. While they
 * run, their buttons are disabled or a busy flag is set. Each of them checks IsDisposed after
 * awaiting, because the window may have been closed while it waited.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace LordeLio;

internal sealed class DiagnosticsDialog : Form
{
    /// <summary>
    /// Its item indices match _paths one for one, because Reload rebuilds both together.
    /// </summary>
    readonly ComboBox _reports = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    readonly TextBox _details = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    readonly Button _save = new() { Text = "Сохранить ZIP", AutoSize = true };
    readonly Button _collect = new() { Text = "Собрать сейчас", AutoSize = true };
    /// <summary>
    /// The game directory, renderer and ReShade flag are kept so CollectAsync can build a fresh
    /// LaunchDiagnostics. ExportAsync also passes the game directory to Reopen.
    /// </summary>
    readonly string _gameDirectory;
    readonly RendererMode _renderer;
    readonly bool _reShade;
    /// <summary>
    /// Starts empty so the length checks work before the first Reload.
    /// </summary>
    string[] _paths = Array.Empty<string>();
    /// <summary>
    /// Set while ConfigureDumpsAsync runs, so a second click on either dump button returns at once
    /// instead of starting an overlapping setup.
    /// </summary>
    bool _dumpSetupBusy;

    public DiagnosticsDialog(string gameDirectory, RendererMode renderer, bool reShade, string preferredReport = null)
    {
        _gameDirectory = gameDirectory;
        _renderer = renderer;
        _reShade = reShade;
        Text = "Диагностика LordeLio";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(780, 520);
        MinimumSize = new Size(720, 460);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(15, 23, 29);
        ForeColor = Color.FromArgb(230, 234, 236);
        _details.BackColor = _reports.BackColor = Color.FromArgb(9, 12, 16);
        _details.ForeColor = _reports.ForeColor = ForeColor;
        _details.BorderStyle = BorderStyle.FixedSingle;
        _details.TabStop = false;
        var note = new Label
        {
            Text = "Выберите запуск и сохраните ZIP для поддержки. При необходимости повторите запуск игры.\r\n" +
                   "ZIP включает систему, логи и ошибки. Доступный минидамп можно добавить при сохранении.\r\n" +
                   "Для ранних вылетов включите дампы Windows (потребуются права администратора).",
            Dock = DockStyle.Top,
            Height = 90
        };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 90, Padding = new Padding(0, 6, 0, 0) };
        actions.Controls.AddRange([_save, _collect]);
        var folder = new Button { Text = "Папка отчётов", AutoSize = true };
        folder.Click += (_, _) =>
        {
            try
            {
                // The reports root is created first, so opening it through the shell works even
                // before any report has been written.
                Directory.CreateDirectory(LaunchDiagnostics.Root);
                Process.Start(new ProcessStartInfo(LaunchDiagnostics.Root) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        };
        actions.Controls.Add(folder);
        var startDumps = new Button { Text = "Включить дампы Windows", AutoSize = true };
        var restoreDumps = new Button { Text = "Вернуть настройку дампов", AutoSize = true };
        actions.Controls.AddRange([startDumps, restoreDumps]);
        startDumps.Click += async (_, _) => await ConfigureDumpsAsync(true);
        restoreDumps.Click += async (_, _) => await ConfigureDumpsAsync(false);
        // This loop styles every button in the bar, including the folder and dump buttons added
        // after _save and _collect, so it must run after all of them are added.
        foreach (var button in actions.Controls.OfType<Button>())
        {
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(41, 78, 112);
            button.ForeColor = ForeColor;
            button.FlatAppearance.BorderColor = Color.FromArgb(64, 83, 95);
        }
        // Controls added later are docked first. The Fill text box is added first, so it takes
        // only the space left by the bottom bar, the note and the combo box, and the note ends up
        // above the combo box.
        var details = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        details.Controls.Add(_details);
        details.Controls.Add(_reports);
        details.Controls.Add(note);
        details.Controls.Add(actions);
        Controls.Add(details);
        // This handler is wired before Reload, so Reload's own selection of index 0 already fills
        // the details pane.
        _reports.SelectedIndexChanged += (_, _) => ShowReport();
        _save.Click += async (_, _) => await ExportAsync();
        _collect.Click += async (_, _) => await CollectAsync();
        // Reload selects the first entry. A preferredReport that exactly matches a listed path
        // then overrides it, and an unknown path is ignored.
        Reload();
        if (preferredReport != null)
        {
            var index = Array.IndexOf(_paths, preferredReport);
            if (index >= 0) _reports.SelectedIndex = index;
        }
    }

    /// <summary>
    /// Rebuilds _paths and the combo items together. A missing or unreadable summary.txt leaves the
    /// label as the bare directory name. An empty summary gives "creation time — directory name".
    /// </summary>
    void Reload()
    {
        _paths = LaunchDiagnostics.RecentDirectories().ToArray();
        _reports.Items.Clear();
        foreach (var directory in _paths)
        {
            string label = Path.GetFileName(directory);
            try
            {
                string first = File.ReadLines(Path.Combine(directory, "summary.txt")).FirstOrDefault() ?? label;
                label = Directory.GetCreationTime(directory).ToString("dd.MM HH:mm:ss") + " — " + first;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // Labels pass through HideServerIp, so anything that helper masks never reaches the
            // list.
            _reports.Items.Add(LauncherDisplayText.HideServerIp(label));
        }
        // Save is disabled when there are no reports, because export needs a selected directory.
        _save.Enabled = _paths.Length != 0;
        if (_paths.Length != 0) _reports.SelectedIndex = 0;
        else _details.Text = "Отчётов пока нет. Нажмите «Собрать сейчас» или запустите игру через лаунчер.";
    }

    void ShowReport()
    {
        // The index is -1 when the list is empty, for example after Items.Clear in Reload.
        if (_reports.SelectedIndex < 0) return;
        try
        {
            string directory = _paths[_reports.SelectedIndex];
            string summary = Path.Combine(directory, "summary.txt");
            // Only the tail of the summary is shown, through ReadTail. A directory without
            // summary.txt gets a "still being written" message instead.
            _details.Text = File.Exists(summary) ? LauncherDisplayText.HideServerIp(LaunchDiagnostics.ReadTail(summary)) : "Отчёт ещё формируется.";
            // The minidump is opened only to test whether it exists, and it is disposed when the
            // method returns.
            using var dump = CrashMinidump.Open(directory);
            _details.AppendText(dump is null ? "\r\nМинидамп AMo.exe пока отсутствует." : "\r\nМинидамп AMo.exe готов к сохранению.");
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Writes a new report marked "manual" for the stored game directory, renderer and ReShade
    /// setting. It then reloads the list so the new directory can be chosen.
    /// </summary>
    async Task CollectAsync()
    {
        _collect.Enabled = _save.Enabled = false;
        _details.Text = "Собираю диагностику…";
        try
        {
            var diagnostics = new LaunchDiagnostics(_gameDirectory, _renderer, _reShade);
            diagnostics.Complete("manual", "Полная диагностика. Данные последнего запуска и проверки соединения.");
            await diagnostics.CaptureAsync(true);
            if (!IsDisposed) Reload();
        }
        catch (Exception ex)
        {
            if (!IsDisposed) ShowError(ex);
        }
        finally
        {
            // Save comes back only if the list has reports. After a failure, _paths still holds
            // the previous list.
            if (!IsDisposed) { _collect.Enabled = true; _save.Enabled = _paths.Length != 0; }
        }
    }

    async Task ConfigureDumpsAsync(bool enable)
    {
        // Ignores clicks while a setup is already in progress.
        if (_dumpSetupBusy) return;
        _dumpSetupBusy = true;
        try
        {
            await WindowsCrashDumps.ConfigureAsync(enable);
            if (!IsDisposed) MessageBox.Show(this, enable
                ? "Дампы Windows для AMo.exe включены. Повторите вылет и сохраните ZIP диагностики."
                : "Прежние настройки дампов Windows восстановлены.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The failure is recorded in the launcher activity log before it is shown, so it is
            // kept even if the window has closed.
            LauncherActivity.Record("windows-dump-setup", ex);
            if (!IsDisposed) ShowError(ex);
        }
        finally
        {
            // Cleared in finally so a failed setup does not lock both dump buttons.
            _dumpSetupBusy = false;
        }
    }

    async Task ExportAsync()
    {
        // The source path is read before the combo box is disabled, so the report being exported
        // cannot change during the await.
        if (_reports.SelectedIndex < 0) return;
        string source = _paths[_reports.SelectedIndex];
        _save.Enabled = _reports.Enabled = _collect.Enabled = false;
        try
        {
            _details.Text = "Обновляю отчёт и собираю диагностику…";
            // The existing report is reopened and captured again before export, so the ZIP
            // contains fresh data for that same directory.
            await LaunchDiagnostics.Reopen(source, _gameDirectory).CaptureAsync(true);
            // If the window was closed during capture, the UI steps are skipped, and finally does
            // not re-enable anything.
            if (IsDisposed) return;
            ShowReport();
            ExportCollected(source);
        }
        catch (Exception ex)
        {
            if (!IsDisposed) ShowError(ex);
        }
        finally
        {
            if (!IsDisposed) _save.Enabled = _reports.Enabled = _collect.Enabled = true;
        }
    }

    /// <summary>
    /// Asks about the minidump only when one exists. Yes includes it, No exports without it, and
    /// Cancel aborts the whole export before the save dialog appears.
    /// </summary>
    void ExportCollected(string source)
    {
        bool includeDump;
        // The dump is opened only to learn whether it exists.
        using (var dump = CrashMinidump.Open(source)) includeDump = dump != null;
        if (includeDump)
        {
            var decision = MessageBox.Show(this, "Добавить минидамп игры в ZIP? Он содержит технические данные из памяти игры. Передавайте такой архив только поддержке LordeLio.", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (decision == DialogResult.Cancel) return;
            includeDump = decision == DialogResult.Yes;
        }
        // The suggested file name is built from the report directory's name.
        using var dialog = new SaveFileDialog { Filter = "ZIP-архив|*.zip", FileName = "Torvaro-diagnostics-" + Path.GetFileName(source) + ".zip" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The export is written to a uniquely named temp file beside the target. The temp file
        // replaces the target only after the export succeeds, so a failure never leaves a partial
        // ZIP under the chosen name, and finally removes the temp file if the move did not happen.
        string temp = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            LaunchDiagnostics.ExportDirectory(source, temp, includeDump);
            File.Move(temp, dialog.FileName, true);
            MessageBox.Show(this, "Отчёт сохранён. Передайте ZIP поддержке LordeLio.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Error messages go through HideServerIp, like every other text this dialog shows.
    /// </summary>
    void ShowError(Exception ex) => MessageBox.Show(this, LauncherDisplayText.HideServerIp(ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
}
