namespace LordeLio;

internal sealed partial class LauncherForm
{
    /// <summary>
    /// The client version the last file check reported; a protected resource key is issued for it.
    /// </summary>
    private string? _clientVersion;

    private async Task PlayAsync()
    {
        if (_busy || !_authenticated || !_ready) return;
        SetBusy(true);
        _message.ForeColor = _muted;
        _message.Text = "Запуск игры...";
        LauncherActivity.Record("play-start");
        // The folder and choices are read once, so a launch uses one consistent set of them.
        var directory = _gameDirectory;
        var mode = (RendererMode)Math.Max(0, _renderer.SelectedIndex);
        var reshade = _reshade.Checked;
        LaunchDiagnostics? report = null;
        ProtectedAssetKey? key = null;
        try
        {
            await EnsureVpnAsync();
            report = new LaunchDiagnostics(directory, mode, reshade);
            await ReShadeManager.ApplyAsync(directory, mode, reshade, _closing.Token);
            report.Mark("renderer", "Renderer files ready");
            // The game server accepts only a fresh sid, and a protected resource key is issued only
            // with a login, so either case signs in again with the typed credentials.
            if (DateTimeOffset.UtcNow - _sidIssuedAt > TimeSpan.FromMinutes(5) || _protectedManifest == true)
            {
                using var auth = new AuthClient(_settings);
                _sid = await auth.LoginAsync(_username.Text, _password.Text, _closing.Token,
                    protectedAssetGeneration: _protectedManifest == true ? _clientVersion : null);
                _sidIssuedAt = DateTimeOffset.UtcNow;
                _antiCheat = auth.AntiCheat;
                key = auth.TakeProtectedAssetKey();
                report.Mark("session", "Session refreshed");
            }
            if (_antiCheat?.Required == true)
            {
                await EasyAntiCheat.PrepareAsync(directory, _antiCheat, _closing.Token);
                report.Mark("eac-ready", "Anti-cheat installation verified");
            }
            var existing = GameLaunchMonitor.ExistingGames();
            var process = GameStarter.StartWithAssets(_settings, directory, _sid!, mode, reshade, _antiCheat,
                Path.GetFileName(report.Directory), _selectedLanguage, key, verifiedOrdinaryManifest: _protectedManifest == false);
            report.Mark("process-start", $"{Path.GetFileName(process.StartInfo.FileName)} started: PID {process.Id}");
            LauncherActivity.Record("play-started");
            // The watch outlives this method; its end disposes the process and records a failure,
            // so no exception of it goes unobserved.
            _ = GameLaunchMonitor.WatchAsync(process, directory, _antiCheat?.Required == true, existing, report,
                    _closing.Token, _vpn.ObserveGame)
                .ContinueWith(watch =>
                {
                    process.Dispose();
                    if (watch.Exception is { } error) LauncherActivity.Record("game-watch-error", error.GetBaseException());
                }, TaskScheduler.Default);
            _message.Text = "Игра запущена";
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception exception)
        {
            LauncherActivity.Record("play-error", exception);
            report?.Complete("launch-error", DisplayText(exception.Message));
            _message.Text = DisplayText(exception.Message);
            _message.ForeColor = Color.FromArgb(232, 145, 135);
        }
        finally
        {
            key?.Dispose();
            SetBusy(false);
        }
    }
}
