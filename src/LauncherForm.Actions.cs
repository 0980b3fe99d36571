/*
 * Holds the launcher form's user actions: building login fields, switching between the login and
 * main stages, loading server rates, checking for a launcher self-update, signing in, choosing or
 * installing the client folder, and running the client file check. These methods share the form's
 * state flags _busy, _authenticated, _needsInstall, _ready and _pendingLauncherInstall, and
 * SetBusy recomputes every control's enabled state from them. A successful LoginAsync shows the
 * main stage and then runs CheckFilesAsync unless the client is missing. Picking an install folder
 * leads through InstallToDirectoryAsync into CheckFilesAsync, which installs the launcher
 * afterwards when an install is pending. _updateGeneration lets a file check drop progress reports
 * that arrive after it has been superseded.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using WebViewControl = Microsoft.Web.WebView2.WinForms.WebView2;
namespace LordeLio;

internal sealed partial class LauncherForm : Form
{
    /// <summary>
    /// Adds a caption label and an InputShell frame holding the text box, and registers both in
    /// _loginView so ShowStage hides them after sign-in. The box sits 14 px in and is 26 px
    /// narrower than the frame, so a width of 300 gives a 274 px box. Clicking the frame focuses
    /// the box, and Enter/Leave flip FocusedInput and repaint the frame.
    /// </summary>
    private void AddField(Panel parent, string caption, TextBox field, int x, int y, int width, bool password)
    {
        var label = NewLabel(caption, 8f, FontStyle.Bold, _muted);
        label.Location = new Point(x, y); label.Size = new Size(width, 20); parent.Controls.Add(label); _loginView.Add(label);
        var border = new InputShell { Location = new Point(x, y + 22), Size = new Size(width, 44), BackColor = _field };
        field.Location = new Point(14, 11); field.Size = new Size(width - 26, 24); field.BorderStyle = BorderStyle.None;
        field.BackColor = _field; field.ForeColor = _paper; field.Font = new Font("Segoe UI", 11f);
        field.UseSystemPasswordChar = password; border.Controls.Add(field); border.Click += (_, _) => field.Focus();
        field.Enter += (_, _) => { border.FocusedInput = true; border.Invalidate(); };
        field.Leave += (_, _) => { border.FocusedInput = false; border.Invalidate(); };
        parent.Controls.Add(border); _loginView.Add(border);
    }
    /// <summary>
    /// Moves the shared _message label between the main band and the login card, with a position
    /// and size for each stage.
    /// </summary>
    private void ShowStage(bool authenticated)
    {
        _authenticated = authenticated;
        _message.Parent = authenticated ? _mainBand : _loginCard;
        _message.Location = authenticated ? new Point(366, 198) : new Point(42, 357);
        _message.Size = authenticated ? new Size(346, 34) : new Size(336, 22);
        foreach (var control in _loginView) control.Visible = !authenticated;
        foreach (var control in _mainView) control.Visible = authenticated;
        _account.Text = authenticated ? $"Аккаунт: {_accountName}" : "";
        // SetBusy(_busy) keeps the current busy state but re-evaluates enabled flags, since most
        // of them depend on the _authenticated value just set.
        AcceptButton = authenticated ? _play : _login; SetBusy(_busy);
        ApplyModernStage(authenticated);
        // When _groveView exists, the Enter key presses no default button, on either stage.
        if (_groveView is not null) AcceptButton = null;
    }

    /// <summary>
    /// With no status URL, the rates label gets a fixed text and no request is made.
    /// </summary>
    private async Task LoadRatesAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.StatusUrl)) { _ratesMain.Text = "Рейты: не настроены"; return; }
        try
        {
            using var client = new ServerRatesClient();
            var rates = await client.GetAsync(_settings.StatusUrl, _closing.Token);
            // The form can be closed while the request is pending, so controls are touched only if
            // it still exists.
            if (!IsDisposed)
            {
                _ratesMain.Text = rates.Display;
                _groveRates = rates;
                _serverStatus.Text = "●  Сервер доступен";
                _serverStatus.ForeColor = Color.FromArgb(158, 215, 106);
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                _ratesMain.Text = "Рейты: временно недоступны";
                _groveRates = null;
            }
        }
    }

    private async Task CheckLauncherUpdateAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.LauncherUpdateManifestUrl) || IsDisposed) return;
        // A check already running is cancelled first; the new source is linked to _closing so that
        // either closing the form or a newer check stops this one.
        _launcherUpdateCheck?.Cancel();
        using var updateCancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _launcherUpdateCheck = updateCancellation;
        // ownsBusy becomes true only if the updater invokes the callback below, and then only if
        // BeginBackgroundBusy reports that this check took the busy state; errors are shown and
        // busy is released only in that case.
        var ownsBusy = false;
        string? updateStatus = null;
        try
        {
            LauncherActivity.Record("launcher-update-start");
            using var updater = new LauncherSelfUpdater();
            var progress = new UiProgress<string>(this, item => updateStatus = item);
            if (await updater.UpdateIfAvailableAsync(
                _settings.LauncherUpdateManifestUrl,
                Application.ExecutablePath,
                progress,
                updateCancellation.Token,
                token => { ownsBusy = BeginBackgroundBusy(); return Task.CompletedTask; }))
            { _vpn.PreserveForUpdate(); Close(); return; }
            if (ownsBusy) _message.Text = "";
        }
        catch (OperationCanceledException) when (updateCancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            LauncherActivity.Record("launcher-update-error", exception);
            if (!IsDisposed && ownsBusy)
            {
                _message.Text = $"Обновление лаунчера отложено. Можно войти. {DisplayText(exception.Message)}";
                _message.ForeColor = Color.FromArgb(232, 145, 135);
            }
        }
        finally
        {
            // The field is cleared only if it still points at this check's source, so a newer
            // check's source is not lost; this runs before the using declaration disposes the
            // source.
            if (ReferenceEquals(_launcherUpdateCheck, updateCancellation))
                _launcherUpdateCheck = null;
            if (ownsBusy && !IsDisposed) SetBusy(false);
        }
    }

    private async Task LoginAsync()
    {
        // Ignored while another operation runs or once signed in; SetBusy(true) then locks the
        // login inputs for the duration.
        if (_busy || _authenticated) return;
        SetBusy(true);
        _message.ForeColor = _muted;
        _message.Text = "Вход в аккаунт...";
        LauncherActivity.Record("login-start");
        var loggedIn = false;
        try
        {
            await EnsureVpnAsync();
            using var auth = new AuthClient(_settings);
            _sid = await auth.LoginAsync(_username.Text, _password.Text, _closing.Token);
            _antiCheat = auth.AntiCheat;
            // A failure to store the remembered login does not fail sign-in: the box is unchecked
            // and the reason goes into its tooltip.
            if (_rememberLogin.Checked)
            {
                try { _rememberedLoginStore.Save(_username.Text, _password.Text); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
                {
                    _rememberLogin.Checked = false;
                    _tooltips.SetToolTip(_rememberLogin, $"Не удалось сохранить вход на этом компьютере: {DisplayText(exception.Message)}");
                }
            }
            _sidIssuedAt = DateTimeOffset.UtcNow;
            _accountName = _username.Text.Trim();
            _ready = false;
            // A missing AMo.exe means the client must be downloaded; if it exists, _installer
            // decides whether the launcher itself still needs installing into that folder.
            _needsInstall = !File.Exists(Path.Combine(_gameDirectory, "AMo.exe"));
            _pendingLauncherInstall = !_needsInstall && _installer.NeedsInstall(_gameDirectory);
            _updateStatus.Text = _needsInstall ? "КЛИЕНТ НЕ УСТАНОВЛЕН" : "ПОДГОТОВКА КЛИЕНТА";
            _patchHint.Text = _needsInstall ? "Выберите место установки" : "Проверка файлов клиента";
            _version.Text = _needsInstall ? "КЛИЕНТ НЕ УСТАНОВЛЕН  /  RU" : "ВЕРСИЯ КЛИЕНТА: ЛОКАЛЬНАЯ  /  RU";
            SetProgress(0);
            _serverStatus.Text = "●  Сервер доступен";
            _serverStatus.ForeColor = Color.FromArgb(128, 205, 166);
            _message.Text = ""; ShowStage(true); loggedIn = true; LauncherActivity.Record("login-success");
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (ServerMaintenanceException) { ShowMaintenanceNotice(); }
        catch (AccessBlockedException ex)
        {
            LauncherActivity.Record("login-restriction", ex);
            _sid = null;
            _antiCheat = null;
            _ready = false;
            ShowStage(false);
            _message.Text = DisplayText(ex.Message);
            _message.ForeColor = Color.FromArgb(232, 145, 135);
            using var dialog = new RestrictionDialog(ex.Restriction, _settings);
            dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            LauncherActivity.Record("login-error", ex);
            _message.Text = DisplayText(ex.Message);
            _message.ForeColor = Color.FromArgb(232, 145, 135);
        }
        finally { SetBusy(false); }
        // The file check runs after the finally block because CheckFilesAsync returns at once
        // while _busy is still true.
        if (loggedIn && !_needsInstall) await CheckFilesAsync(forceFullCheck: false);
    }

    private async Task ChooseInstallDirectoryAsync()
    {
        if (_busy || !_authenticated || !_needsInstall) return;
        // The dialog starts at the parent of the current game folder, or at the nearest folder up
        // the tree that exists.
        var initialDirectory = ExistingDirectoryOrParent(Path.GetDirectoryName(_gameDirectory) ?? _gameDirectory);
        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите место установки. Внутри будет создана папка LordeLio.",
            ShowNewFolderButton = true,
            SelectedPath = initialDirectory
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // InstallToDirectoryAsync catches its own check errors, so failures shown here come
            // from the steps before the check, such as resolving or saving the folder.
            await InstallToDirectoryAsync(dialog.SelectedPath);
        }
        catch (Exception exception) { _message.Text = DisplayText(exception.Message); _message.ForeColor = Color.FromArgb(232, 145, 135); }
    }

    private async Task InstallToDirectoryAsync(string selectedDirectory)
    {
        // The guard is repeated because the state may have changed while the folder dialog was
        // open.
        if (_busy || !_authenticated || !_needsInstall) return;
        // The chosen folder is mapped to the actual game folder, which the dialog text describes
        // as a LordeLio subfolder. That path is saved before any download starts, so the folder
        // persists even if the check then fails.
        var directory = LauncherInstaller.GameDirectoryForSelection(selectedDirectory);
        _gameDirectoryStore.Save(directory);
        _gameDirectory = directory;
        // Per-game preferences are stored inside the game folder, so they are reloaded for the new
        // path.
        LoadClientPreferences();
        // Marks the launcher for installation, which CheckFilesAsync performs after a successful
        // file check.
        _pendingLauncherInstall = true;
        _message.Text = "";
        _updateStatus.Text = "ПОДГОТОВКА КЛИЕНТА";
        _patchHint.Text = "Проверка файлов клиента";
        await CheckFilesAsync(forceFullCheck: false);
    }

    private void ChooseExistingClientDirectory()
    {
        if (_busy) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите папку установленного клиента, содержащую AMo.exe.",
            ShowNewFolderButton = false,
            SelectedPath = ExistingDirectoryOrParent(_gameDirectory)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // Only the listed exception types become a warning box; any other exception propagates to
        // the caller.
        try { SetExistingClientDirectory(dialog.SelectedPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(this, DisplayText(exception.Message), "Папка клиента", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SetExistingClientDirectory(string selectedDirectory)
    {
        if (_busy) throw new InvalidOperationException("Дождитесь завершения текущей операции.");
        // A relative path such as Games\LordeLio is rejected before GetFullPath could resolve it
        // against the current directory.
        if (!Path.IsPathFullyQualified(selectedDirectory)) throw new ArgumentException("Укажите полный путь к папке клиента.", nameof(selectedDirectory));
        var directory = Path.GetFullPath(selectedDirectory);
        if (!File.Exists(Path.Combine(directory, "AMo.exe")))
            throw new FileNotFoundException("В выбранной папке не найден AMo.exe. Выберите папку установленного клиента.");

        _gameDirectoryStore.Save(directory);
        _gameDirectory = directory;
        LoadClientPreferences();
        _ready = false;
        _needsInstall = false;
        _pendingLauncherInstall = false;
        // Bumping the generation makes any late progress report from an earlier check fail the
        // generation test in CheckFilesAsync.
        _updateGeneration++;
        SetProgress(0);
        _updateStatus.Text = "КЛИЕНТ ВЫБРАН";
        _patchHint.Text = _authenticated ? "Проверьте файлы перед запуском" : "Проверка файлов начнётся после входа";
        _version.Text = "ВЕРСИЯ КЛИЕНТА: НЕ ПРОВЕРЕНА  /  RU";
        _message.Text = "";
        _message.ForeColor = _muted;
        // With _needsInstall and _ready both false, SetBusy leaves Play disabled, so the newly
        // selected client must be checked before it can start.
        SetBusy(false);
    }

    private void LoadClientPreferences()
    {
        // All three stores are read before the flag is set; the flag stops change handlers such as
        // SavePerformanceSettings from writing values back while the controls are filled.
        var mode = RendererModeStore.ForGame(_gameDirectory).Load();
        var reshade = ReShadePreferenceStore.ForGame(_gameDirectory).Load();
        var performance = ClientPerformanceStore.ForGame(_gameDirectory).Load();
        _loadingClientPreferences = true;
        try
        {
            // The renderer list order matches the RendererMode values, so the enum converts
            // directly to an index.
            _renderer.SelectedIndex = (int)mode;
            _reshade.Checked = reshade;
            // A saved FPS limit that is not in FrameLimits gives index -1, leaving no selection;
            // SavePerformanceSettings then skips saving.
            _frameLimit.SelectedIndex = Array.IndexOf(ClientPerformanceStore.FrameLimits, performance.FpsLimit);
            // Only an explicit false selects index 0; any other value selects index 1.
            _textureQuality.SelectedIndex = performance.SmallMapTextures is false ? 0 : 1;
            RefreshGameDisplayChoices();
            _clientDirectoryPath.Text = _gameDirectory;
            _tooltips.SetToolTip(_clientDirectoryPath, _gameDirectory);
        }
        finally { _loadingClientPreferences = false; }
    }

    private static string ExistingDirectoryOrParent(string directory)
    {
        // Walks up the path until a folder exists: for C:\Games\LordeLio with only C:\Games
        // present, C:\Games is returned. Past the root GetDirectoryName yields null, which ends
        // the loop and falls back to the user profile.
        for (var current = directory; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current)) return current;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    private async Task CheckFilesAsync(bool forceFullCheck = false)
    {
        if (_busy || !_authenticated) return;
        // The generation is bumped and captured here, and bumped again in finally, so progress
        // reports are accepted only while this run is current.
        SetBusy(true); _ready = false; SetProgress(0); var generation = ++_updateGeneration;
        LauncherActivity.Record("client-update-start");
        try
        {
            var progress = new UiProgress<UpdateProgress>(this, item =>
            {
                // Reports from a superseded or finished check are discarded so they cannot
                // overwrite newer status text or progress.
                if (generation != _updateGeneration) return;
                _updateStatus.Text = DisplayText(item.Message); SetProgress(item.Percent);
            });
            var result = await _updater.UpdateAsync(_settings, _gameDirectory, progress, _closing.Token, forceFullCheck);
            // The protected manifest and readiness are stored only after the update completes
            // without error.
            _protectedManifest = result.ProtectedManifest; _ready = true; LauncherActivity.Record("client-update-success"); _needsInstall = false;
            _clientVersion = result.Version;
            _updateStatus.Text = result.DownloadedFiles == 0 ? "КЛИЕНТ ГОТОВ К ЗАПУСКУ" : $"ОБНОВЛЕНО ФАЙЛОВ: {result.DownloadedFiles}";
            _version.Text = result.Version == "local" ? "ВЕРСИЯ КЛИЕНТА: ЛОКАЛЬНАЯ" : $"ВЕРСИЯ КЛИЕНТА: {result.Version}";
            _patchHint.Text = "Все файлы проверены";
            SetProgress(100);
            _message.Text = "";
            _message.ForeColor = _muted;
            if (_pendingLauncherInstall)
            {
                try
                {
                    // Whether karos.exe existed before installing decides between the "updated"
                    // and "installed" wording.
                    var wasUpdate = File.Exists(Path.Combine(_gameDirectory, "karos.exe"));
                    var launcherInstall = _installer.Install(_gameDirectory, _theme);
                    // The flag is cleared only after Install returns; if Install throws it stays
                    // set, so the next successful check tries again.
                    _pendingLauncherInstall = false;
                    // A shortcut error still counts as a finished install, but the message names
                    // the error and is shown in the error colour.
                    _message.Text = launcherInstall.ShortcutError is null
                        ? wasUpdate
                            ? "Лаунчер обновлён. Ярлык на рабочем столе готов."
                            : "Игра установлена. Ярлык создан на рабочем столе."
                        : $"Клиент готов, но ярлык не создан: {DisplayText(launcherInstall.ShortcutError)}";
                    _message.ForeColor = launcherInstall.ShortcutError is null ? _muted : Color.FromArgb(232, 145, 135);
                }
                catch (Exception exception)
                {
                    _message.Text = $"Игра загружена, но лаунчер не установлен: {DisplayText(exception.Message)}";
                    _message.ForeColor = Color.FromArgb(232, 145, 135);
                }
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception exception)
        {
            LauncherActivity.Record("client-update-error", exception);
            _updateStatus.Text = "ОШИБКА ОБНОВЛЕНИЯ"; _patchHint.Text = "Проверка не завершена"; SetProgress(0);
            _message.Text = DisplayText(exception.Message); _message.ForeColor = Color.FromArgb(232, 145, 135);
        }
        finally { ++_updateGeneration; SetBusy(false); }
    }

    private void ShowDiagnostics()
    {
        // The flag blocks a second dialog while one is open and is reset in finally even if the
        // dialog throws.
        if (_diagnosticsOpen) return;
        _diagnosticsOpen = true;
        try
        {
            using var diagnostics = new DiagnosticsDialog(
                _gameDirectory,
                (RendererMode)Math.Max(0, _renderer.SelectedIndex),
                _reshade.Checked,
                null);
            // The dialog gets the form as owner only while the form is visible.
            if (Visible)
                diagnostics.ShowDialog(this);
            else
                diagnostics.ShowDialog();
        }
        finally
        {
            _diagnosticsOpen = false;
        }
    }
    private void ReturnToLogin()
    {
        // Clears the session, the account name and both credential boxes; the remembered-login
        // store is not touched here.
        CancelGroveAutoLogin();
        _sid = null;
        _antiCheat = null;
        _accountName = null;
        _ready = false;
        _needsInstall = false;
        _username.Clear();
        _password.Clear();
        _message.Text = "";
        _message.ForeColor = _muted;
        ShowStage(false);
        _username.Focus();
    }

    private void SavePerformanceSettings()
    {
        // Skipped while preferences are being loaded, and when either list has no selection, since
        // FrameLimits cannot be indexed with -1.
        if (_loadingClientPreferences) return;
        if (_frameLimit.SelectedIndex < 0 || _textureQuality.SelectedIndex < 0) return;
        try
        {
            ClientPerformanceStore.ForGame(_gameDirectory).Save(
                new ClientPerformanceSettings(
                    ClientPerformanceStore.FrameLimits[_frameLimit.SelectedIndex],
                    _textureQuality.SelectedIndex == 1));
        }
        catch (Exception exception)
        {
            _message.Text = $"Не удалось сохранить настройки графики: {DisplayText(exception.Message)}";
            _message.ForeColor = Color.FromArgb(232, 145, 135);
        }
    }

    /// <summary>
    /// Every enabled state is recomputed from _busy, _authenticated, _needsInstall and _ready, so
    /// this is called again whenever one of them changes.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _login.Enabled = !busy && !_authenticated;
        _register.Enabled = !busy && !_authenticated;
        _play.Text = _needsInstall ? "СКАЧАТЬ ИГРУ" : "ИГРАТЬ";
        // Play is enabled either after a successful check or when the client is missing, in which
        // case the button reads as a download.
        _play.Enabled = !busy && _authenticated && (_ready || _needsInstall);
        // The check button is hidden until a client exists, but its enabled state does not depend
        // on _needsInstall.
        _check.Visible = _authenticated && !_needsInstall; _check.Enabled = !busy && _authenticated;
        _switchAccount.Enabled = !busy && _authenticated;
        _renderer.Enabled = !busy && _authenticated && !_needsInstall; _frameLimit.Enabled = !busy && _authenticated && !_needsInstall; _textureQuality.Enabled = !busy && _authenticated && !_needsInstall;
        _reshade.Enabled = !busy && _authenticated && !_needsInstall;
        _gameResolution.Enabled = !busy;
        _gameWindowMode.Enabled = !busy;
        _chooseClientDirectory.Enabled = !busy;
        _username.Enabled = !busy && !_authenticated; _password.Enabled = !busy && !_authenticated; _rememberLogin.Enabled = !busy && !_authenticated;
        _useVpn.Enabled = !busy;
        UseWaitCursor = busy;
    }
    private void SetProgress(int percent)
    {
        // Values are clamped to 0–100, and a nonzero value below the current one is ignored so the
        // bar never moves back; 0 always resets it. At 60 a report of 40 is dropped, and 0 empties
        // the bar.
        var clamped = Math.Clamp(percent, 0, 100);
        if (clamped != 0 && clamped < _progressPercent) return;
        _progressPercent = clamped;
        _percent.Text = $"{clamped}%";
        // Integer math on the track width: a 400 px track at 25% gives a 100 px fill.
        _progressFill.Width = _progressTrack.Width * clamped / 100;
    }

    /// <summary>
    /// Only an absolute https URL counts as configured.
    /// </summary>
    private bool HasRegistrationUrl() => Uri.TryCreate(_settings.RegistrationUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    private void OpenRegistration()
    {
        if (!HasRegistrationUrl())
        {
            _message.Text = "Сайт регистрации пока не подключён.";
            _message.ForeColor = _muted;
            return;
        }
        try
        {
            OpenConfiguredUrl(_settings.RegistrationUrl);
        }
        catch (Exception exception)
        {
            _message.Text = $"Не удалось открыть сайт: {DisplayText(exception.Message)}";
            _message.ForeColor = Color.FromArgb(232, 145, 135);
        }
    }

    private void ShowMaintenanceNotice()
    {
        LauncherActivity.Record("server-maintenance");
        _sid = null;
        _antiCheat = null;
        _ready = false;
        ShowStage(false);
        // Clears the session and returns to the login stage before showing the notice both in the
        // label and in a message box.
        _message.Text = ServerMaintenanceException.Notice;
        _message.ForeColor = Color.FromArgb(232, 145, 135);
        MessageBox.Show(this, ServerMaintenanceException.Notice, "Технические работы", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Every error or status text shown to the user is routed through
    /// LauncherDisplayText.HideServerIp with the current settings.
    /// </summary>
    private string DisplayText(string value) => LauncherDisplayText.HideServerIp(value, _settings);

    private static void OpenConfiguredUrl(string value)
    {
        // Any value that is not an absolute https URL is ignored without an error.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
    private static void SetRoundedRegion(Control control, int radius)
    {
        // Controls smaller than 2 px in either dimension keep their current region.
        if (control.Width < 2 || control.Height < 2) return;
        using var path = RoundedPath(new Rectangle(0, 0, control.Width, control.Height), radius);
        // The old region is disposed only after the new one is assigned, so the control never
        // refers to a disposed region.
        var old = control.Region; control.Region = new Region(path); old?.Dispose();
    }

    private static GraphicsPath RoundedPath(Rectangle bounds, int radius)
    {
        // The corner diameter is limited by the shorter side: radius 12 on a 100×20 box gives
        // min(24, 20) = 20. Below 2 a plain rectangle is used.
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        var path = new GraphicsPath();
        if (diameter < 2) { path.AddRectangle(bounds); return path; }
        // Arcs run clockwise from the top-left corner, and CloseFigure joins them with straight
        // edges.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure(); return path;
    }


    /// <summary>
    /// A RoundedPanel reports its own SurfaceColor, any other control its BackColor, and a null
    /// control a fixed dark colour.
    /// </summary>
    private static Color SurfaceColor(Control? control) =>
        control is RoundedPanel panel ? panel.SurfaceColor : control?.BackColor ?? Color.FromArgb(13, 17, 21);
}
