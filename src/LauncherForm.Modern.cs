using System.Text.Json;

namespace LordeLio;

sealed partial class LauncherForm
{
    /// <summary>
    /// Builds the modern layout once: a home panel with artwork and a news card, a settings panel
    /// over the same area, a restyled action band, welcome artwork and a reshaped login card. It
    /// also hooks news loading to the form's Shown event and a timer. The flag set first lets
    /// ApplyModernStage, UpdateModernMessage and ProcessCmdKey act.
    /// </summary>
    void BuildModernUi(ScenicPanel scene)
    {
        _modernLayout = true;
        scene.Modern = true;
        scene.BackColor = _ink;
        _title.Visible = false;
        // The pen is created and disposed on each paint, and a horizontal rule is drawn across the
        // header at y 88 on every repaint.
        scene.Paint += (_, e) =>
        {
            using var ruleLine = new Pen(Color.FromArgb(45, 58, 49));
            e.Graphics.DrawLine(ruleLine, 20, 88, 1080, 88);
        };

        // Find searches nested children, and indexing [0] throws if no control with that name
        // exists in the scene.
        scene.Controls.Find("MinimizeWindow", true)[0].Location = new(1000, 24);
        scene.Controls.Find("CloseWindow", true)[0].Location = new(1044, 24);

        _modernSettingsButton.Name = "SettingsWindow";
        _modernSettingsButton.AccessibleName = "Настройки игры";
        _modernSettingsButton.Text = "\uE713";
        _modernSettingsButton.Font = new("Segoe MDL2 Assets", 12F);
        _modernSettingsButton.ForeColor = _paper;
        _modernSettingsButton.Bounds = new(956, 24, 36, 32);
        _modernSettingsButton.Cursor = Cursors.Hand;
        // Opening goes through ShowModernSettings, which works out which panels to hide from the
        // current sign-in state.
        _modernSettingsButton.Click += (_, _) => ShowModernSettings(true);
        _tooltips.SetToolTip(_modernSettingsButton, "Настройки игры");
        scene.Controls.Add(_modernSettingsButton);

        Place(_serverStatus, scene, 204, 31, 350, 26);
        _serverStatus.Text = "LORDELIO  /  KAROS ONLINE";
        Place(_account, scene, 618, 30, 160, 28);
        _account.TextAlign = ContentAlignment.MiddleRight;
        Place(_ratesMain, scene, 27, 120, 155, 90);
        _ratesMain.Font = new("Segoe UI", 9F);
        Place(_switchAccount, scene, 20, 493, 160, 30);

        // The settings panel later copies these bounds, so home and settings cover the same 876 by
        // 444 region to the right of the rates column.
        _modernHome = new() { Name = "ModernHome", Bounds = new(202, 108, 876, 444), BackColor = _ink };
        scene.Controls.Add(_modernHome);
        var hero = new ArtworkPanel(scene.Scene) { Name = "ModernHero", Bounds = new(0, 0, 876, 280) };
        _modernHome.Controls.Add(hero);
        AddText(hero, "МИР KAROS ONLINE", 11F, FontStyle.Bold, _gold, 26, 24, 410, 24);
        AddText(hero, "Твой мир.\nТвоя история.", 30F, FontStyle.Bold, _paper, 24, 65, 570, 110);
        AddText(hero, "Подземелья, сражения и новые открытия\nв мире LordeLio.", 11F, FontStyle.Regular, _paper, 27, 184, 500, 54);
        var siteLink = NavButton("На сайт  →", new(700, 226, 150, 34));
        siteLink.Click += (_, _) => OpenConfiguredUrl("https://lordelio.example/");
        hero.Controls.Add(siteLink);

        // The card and its labels are kept in fields so LayoutModernNews can move them between
        // parents and the news loader can fill them without lookups.
        var newsCard = new RoundedPanel { Name = "LatestNews", Bounds = new(0, 298, 876, 146), SurfaceColor = Color.FromArgb(22, 31, 27) };
        _modernNewsCard = newsCard;
        _modernHome.Controls.Add(newsCard);
        _modernNewsDate = AddText(newsCard, "НОВОСТИ ПРОЕКТА", 9F, FontStyle.Regular, _gold, 18, 13, 650, 20);
        _modernNewsTitle = AddText(newsCard, "Загружаем последнюю новость…", 14F, FontStyle.Bold, _paper, 18, 39, 832, 30);
        // The body starts empty until LoadModernNewsAsync or ShowModernNewsUnavailable fills it.
        _modernNewsBody = AddText(newsCard, "", 10F, FontStyle.Regular, _muted, 18, 76, 832, 55);
        var newsArchive = NavButton("Читать на сайте  ↗", new(675, 7, 180, 29));
        _modernReadNews = newsArchive;
        newsArchive.Font = new("Segoe UI", 9F);
        newsArchive.Click += (_, _) => OpenConfiguredUrl("https://lordelio.example/#news");
        newsCard.Controls.Add(newsArchive);

        // Rectangle is a struct, so this copies the current home bounds; ShowModernSettings
        // reassigns the bounds each time it opens.
        _modernSettings = new() { Name = "ModernSettings", Bounds = _modernHome.Bounds, SurfaceColor = Color.FromArgb(21, 30, 26) };
        scene.Controls.Add(_modernSettings);
        AddText(_modernSettings, "Настройки игры", 23F, FontStyle.Bold, _paper, 30, 26, 620, 45);
        var close = NavButton("← Назад", new(720, 29, 124, 36));
        close.Name = "CloseSettings";
        close.AccessibleName = "Закрыть настройки";
        close.Click += (_, _) => ShowModernSettings(false);
        _modernSettings.Controls.Add(close);
        _modernSettingsNotice = AddText(_modernSettings, "Изменения применятся при следующем запуске игры.", 10F, FontStyle.Regular, _muted, 32, 79, 760, 28);
        AddText(_modernSettings, "ПАПКА КЛИЕНТА", 8F, FontStyle.Bold, _muted, 32, 115, 800, 22);
        _clientDirectoryPath.Name = "ClientDirectory";
        _clientDirectoryPath.AccessibleName = "Путь к клиенту";
        // The text box and its tooltip both show the game directory as it was when the layout was
        // built.
        _clientDirectoryPath.Text = _gameDirectory;
        _clientDirectoryPath.BackColor = _field;
        _clientDirectoryPath.ForeColor = _paper;
        _clientDirectoryPath.Font = new("Segoe UI", 10F);
        _clientDirectoryPath.BorderStyle = BorderStyle.FixedSingle;
        Place(_clientDirectoryPath, _modernSettings, 32, 144, 650, 34);
        _chooseClientDirectory.Name = "ChooseClientDirectory";
        _chooseClientDirectory.AccessibleName = "Выбрать папку клиента";
        _chooseClientDirectory.Text = "Обзор…";
        _chooseClientDirectory.Click += (_, _) => ChooseExistingClientDirectory();
        Place(_chooseClientDirectory, _modernSettings, 698, 140, 134, 38);
        _tooltips.SetToolTip(_clientDirectoryPath, _gameDirectory);

        Place(_rendererLabel, _modernSettings, 32, 198, 400, 22);
        Place(_renderer, _modernSettings, 32, 226, 380, 38);
        Place(_frameLimitLabel, _modernSettings, 452, 198, 380, 22);
        Place(_frameLimit, _modernSettings, 452, 226, 380, 38);
        Place(_gameResolutionLabel, _modernSettings, 32, 282, 380, 22);
        Place(_gameResolution, _modernSettings, 32, 310, 380, 38);
        Place(_gameWindowModeLabel, _modernSettings, 452, 282, 380, 22);
        Place(_gameWindowMode, _modernSettings, 452, 310, 380, 38);
        Place(_textureQualityLabel, _modernSettings, 32, 366, 380, 22);
        Place(_textureQuality, _modernSettings, 32, 391, 380, 32);
        Place(_reshade, _modernSettings, 32, 440, 380, 28);
        // Scrolling is needed because the last control ends at 478 + 28 = 506, below the panel's
        // 444-pixel height when signed in.
        _modernSettings.AutoScroll = true;
        Place(_diagnostics, _modernSettings, 32, 478, 180, 28);
        AddText(_modernSettings, "ЯЗЫК ИГРЫ", 8F, FontStyle.Bold, _muted, 452, 366, 380, 22);
        _gameLanguage.Name = "GameLanguage";
        _gameLanguage.AccessibleName = "Язык игры";
        _gameLanguage.BackColor = _field;
        _gameLanguage.ForeColor = _paper;
        // The collection expression spreads the options into an object array in the order
        // GameLanguage.Options gives them.
        _gameLanguage.Items.AddRange([.. GameLanguage.Options.Cast<object>()]);
        _gameLanguage.SelectedItem = _selectedLanguage;
        // SelectionChangeCommitted fires on user choices but not on code setting SelectedItem, so
        // the reset in ChangeGameLanguage's finally block does not call back into it.
        _gameLanguage.SelectionChangeCommitted += (_, _) =>
        {
            if (_gameLanguage.SelectedItem is GameLanguage language) ChangeGameLanguage(language);
        };
        Place(_gameLanguage, _modernSettings, 452, 391, 380, 32);
        _diagnostics.BackColor = Color.FromArgb(33, 49, 36);
        _diagnostics.FlatAppearance.BorderSize = 1;
        _diagnostics.FlatAppearance.BorderColor = Color.FromArgb(67, 88, 68);

        // Main-screen controls are repositioned into a storefront action band.
        _mainBand.Bounds = new(16, 570, 1068, 134);
        // The band's children are placed in band coordinates; the message label also moves here
        // when signed in, at y 43, sharing space with the patch hint at y 47.
        Place(_updateStatus, _mainBand, 26, 17, 620, 25);
        _updateStatus.Font = new("Segoe UI", 12F, FontStyle.Bold);
        Place(_percent, _mainBand, 686, 18, 52, 24);
        Place(_patchHint, _mainBand, 26, 47, 710, 24);
        _patchHint.Font = new("Segoe UI", 9F);
        Place(_progressTrack, _mainBand, 26, 80, 710, 5);
        Place(_play, _mainBand, 780, 32, 258, 60);
        _play.Font = new("Segoe UI", 16F, FontStyle.Bold);
        Place(_check, _mainBand, 555, 99, 182, 26);
        Place(_version, _mainBand, 26, 103, 325, 22);
        _version.TextAlign = ContentAlignment.MiddleLeft;

        _modernWelcome = new ArtworkPanel(scene.Scene) { Name = "WelcomeArt", Bounds = new(ContentInset, 108, 604, 580) };
        scene.Controls.Add(_modernWelcome);
        AddText(_modernWelcome, "ДОБРО ПОЖАЛОВАТЬ В TORVARO", 11F, FontStyle.Bold, _gold, 28, 350, 545, 25);
        AddText(_modernWelcome, "Твой мир.\nТвоя история.", 32F, FontStyle.Bold, _paper, 26, 390, 550, 120);
        AddText(_modernWelcome, "Войди в аккаунт и продолжи приключение.", 11F, FontStyle.Regular, _paper, 29, 535, 545, 28);

        _loginCard.Bounds = new(650, 108, 428, 490);
        // First throws if no label has this exact text, so this lookup works only while the login
        // title still has its original text.
        var loginTitle = _loginCard.Controls.OfType<Label>().First(label => label.Text == "ВОЙТИ В ИГРУ");
        loginTitle.Text = "Вход в аккаунт";
        loginTitle.Font = new("Segoe UI", 22F, FontStyle.Bold);
        loginTitle.Size = new(350, 34);
        _forgotPassword.Name = "ForgotPassword";
        _forgotPassword.AccessibleName = "Восстановить пароль";
        _forgotPassword.Text = "Забыли пароль?";
        _forgotPassword.Font = new("Segoe UI", 10F);
        _forgotPassword.ForeColor = _link;
        _forgotPassword.Bounds = new(42, 370, 336, 36);
        _forgotPassword.Click += (_, _) => OpenConfiguredUrl("https://lordelio.example/#recover");
        _loginCard.Controls.Add(_forgotPassword);
        _loginView.Add(_forgotPassword);

        var reveal = NavButton("Показать", new(250, 8, 74, 27));
        reveal.Name = "RevealPassword";
        reveal.Font = new("Segoe UI", 8F);
        reveal.AccessibleName = "Показать пароль";
        reveal.TabStop = true;
        // The masking flag, button text and accessible name are toggled together; ApplyModernStage
        // puts all three back to the hidden state on sign-out.
        reveal.Click += (_, _) =>
        {
            _password.UseSystemPasswordChar = !_password.UseSystemPasswordChar;
            reveal.AccessibleName = _password.UseSystemPasswordChar ? "Показать пароль" : "Скрыть пароль";
            reveal.Text = _password.UseSystemPasswordChar ? "Показать" : "Скрыть";
        };
        // The password box is narrowed to 235 so the reveal button at x 250, 74 wide, fits beside
        // it in the same parent.
        _password.Width = 235;
        _password.Parent!.Controls.Add(reveal);
        _username.PlaceholderText = "Ваш логин";
        _password.PlaceholderText = "Ваш пароль";
        _message.AutoEllipsis = false;
        // Every message change re-decides whether the message or the patch hint is shown, since
        // they share the band.
        _message.TextChanged += (_, _) => UpdateModernMessage();

        // Each tick reloads news; if the previous fetch is still running, the _modernNewsLoading
        // guard makes the tick do nothing.
        _modernNewsTimer.Tick += async (_, _) => await LoadModernNewsAsync();
        // The timer starts only after the first load finishes, and only if the form was not
        // disposed while it awaited.
        Shown += async (_, _) =>
        {
            await LoadModernNewsAsync();
            if (!IsDisposed) _modernNewsTimer.Start();
        };
        // Stops and disposes the timer on close so no further tick can start a load.
        FormClosed += (_, _) =>
        {
            _modernNewsTimer.Stop();
            _modernNewsTimer.Dispose();
        };
    }

    /// <summary>
    /// Shows home when signed in and the welcome art when signed out, and always closes settings.
    /// It moves the news card and message to the parent for that state. It does nothing in the
    /// classic layout.
    /// </summary>
    void ApplyModernStage(bool authenticated)
    {
        if (!_modernLayout) return;
        _serverStatus.Visible = true;
        _modernWelcome.Visible = !authenticated;
        _modernSettingsButton.Enabled = true;
        _modernHome.Visible = authenticated;
        _modernSettings.Visible = false;
        LayoutModernNews(authenticated);
        _modernNewsCard.Visible = true;
        _message.Parent = authenticated ? _mainBand : _loginCard;
        if (!authenticated)
        {
            // Signing out masks the password again and resets the reveal button, so the next
            // sign-in starts hidden.
            _password.UseSystemPasswordChar = true;
            var revealPassword = Controls.Find("RevealPassword", true)[0];
            revealPassword.Text = "Показать";
            revealPassword.AccessibleName = "Показать пароль";
        }
        // Bounds are relative to the new parent: in the band the message sits over the patch hint
        // area; on the login card it goes below the forgot-password link, which ends at 370 + 36 =
        // 406.
        _message.Bounds = authenticated ? new(26, 43, 710, 38) : new(42, 420, 336, 56);
        UpdateModernMessage();
    }

    /// <summary>
    /// Visibility here depends on both sign-in state and whether settings are open. While signed
    /// out, the graphics controls stay hidden, since graphics changes need sign-in.
    /// </summary>
    void ShowModernSettings(bool open)
    {
        _modernHome.Visible = _authenticated && !open;
        _modernWelcome.Visible = !_authenticated && !open;
        _loginCard.Visible = !_authenticated && !open;
        _modernNewsCard.Visible = !open;
        // Signed in, settings reuse the 876-wide home area; signed out, the panel widens to 1056
        // and covers the hidden welcome and login areas.
        _modernSettings.Bounds = _authenticated ? _modernHome.Bounds : new(ContentInset, 108, 1056, 580);
        var close = _modernSettings.Controls.Find("CloseSettings", false)[0];
        // Keeps the back button 156 pixels from the right edge: 876 − 156 = 720 matches its
        // initial x, and 1056 − 156 = 900 when signed out.
        close.Left = _modernSettings.Width - 156;
        _modernSettingsNotice.Text = _authenticated
            ? "Изменения применятся при следующем запуске игры."
            : "Выберите папку клиента. Для изменения графики войдите в аккаунт.";
        foreach (var control in new Control[] { _rendererLabel, _renderer, _frameLimitLabel, _frameLimit, _textureQualityLabel, _textureQuality, _reshade, _gameResolutionLabel, _gameResolution, _gameWindowModeLabel, _gameWindowMode })
            control.Visible = _authenticated;
        _modernSettings.Visible = open;
        // The language box is locked while busy; ChangeGameLanguage also checks _busy as a second
        // guard.
        _gameLanguage.Enabled = !_busy;
        if (open) _modernSettings.BringToFront();
        // AcceptButton is cleared while settings are open so Enter does not trigger play or login
        // behind the panel.
        AcceptButton = open ? null : _authenticated ? _play : _login;
        (open ? close : _modernSettingsButton).Focus();
    }

    void ChangeGameLanguage(GameLanguage language)
    {
        try
        {
            // Returning early still runs the finally block, which puts the combo back on the
            // stored language. A busy or unchanged pick therefore snaps back.
            if (_busy || language == _selectedLanguage) return;
            // Saving comes before updating the field, so a failed save leaves _selectedLanguage on
            // the old value and the finally block restores it in the combo.
            _languageStore.Save(language);
            _selectedLanguage = language;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _message.Text = "Не удалось сохранить язык игры.";
            _message.ForeColor = Color.FromArgb(232, 145, 135);
        }
        finally
        {
            _gameLanguage.SelectedItem = _selectedLanguage;
        }
    }

    void LayoutModernNews(bool authenticated)
    {
        // Signed in, the card is a child of home at (0, 298), 876 by 146. Signed out, it is a
        // child of the scene at (650, 602), 428 by 105, just under the login card, which ends at
        // 108 + 490 = 598.
        Place(_modernNewsCard, authenticated ? _modernHome : _modernHome.Parent!, authenticated ? 0 : 650, authenticated ? 298 : 602, authenticated ? 876 : 428, authenticated ? 146 : 105);
        // The inner width leaves 18 pixels each side, giving 840 or 392. The date label leaves
        // another 190 for the read link, giving 650 or 202.
        var width = _modernNewsCard.Width - 36;
        _modernNewsDate.Bounds = new(18, authenticated ? 13 : 9, width - 190, 20);
        _modernNewsTitle.Bounds = new(18, authenticated ? 39 : 36, width, authenticated ? 30 : 25);
        _modernNewsBody.Bounds = new(18, authenticated ? 76 : 65, width, authenticated ? 55 : 30);
        // The read link is right-aligned, for example 876 − 198 = 678 when signed in.
        _modernReadNews.Bounds = new(_modernNewsCard.Width - 198, 7, 180, 25);
        _modernNewsTitle.Font = new("Segoe UI", authenticated ? 14F : 11F, FontStyle.Bold);
        _modernNewsBody.Font = new("Segoe UI", authenticated ? 10F : 9F);
        _modernReadNews.Font = new("Segoe UI", authenticated ? 9F : 8F);
        // Brings the card to the top of its new parent so it is drawn over sibling controls after
        // being moved.
        _modernNewsCard.BringToFront();
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // Escape closes settings only in the modern layout with the panel visible; returning true
        // consumes the key so base handling does not see it.
        if (_modernLayout && _modernSettings.Visible && keyData == Keys.Escape)
        {
            ShowModernSettings(false);
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    async Task LoadModernNewsAsync()
    {
        // Overlapping loads are skipped. An invalid URL shows the fallback text without setting
        // the loading flag.
        if (_modernNewsLoading || IsDisposed) return;
        if (!Uri.TryCreate(_settings.NewsUrl, UriKind.Absolute, out var uri)) { ShowModernNewsUnavailable(); return; }
        _modernNewsLoading = true;
        try
        {
            LauncherSettings.RequireTrustedTransport(uri);
            // A fresh client is made per call with redirects off and an 8-second timeout; the
            // closing token cancels the request when the form closes.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.GetAsync(uri, _closing.Token);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(_closing.Token));
            // The form can be disposed while awaiting, so the labels are left alone in that case.
            if (IsDisposed) return;
            var root = document.RootElement;
            // The root must be an object with a "news" array, and only the first item is used. A
            // missing title, body or publishedAt throws KeyNotFoundException. A non-string value,
            // or a root that is not an object, throws InvalidOperationException. Both are caught
            // below.
            if (!root.TryGetProperty("news", out var news) || news.ValueKind != JsonValueKind.Array) throw new JsonException("News response must contain an array.");
            if (news.GetArrayLength() == 0)
            {
                _modernNewsTitle.Text = "Новостей пока нет";
                _modernNewsBody.Text = "";
                _modernNewsDate.Text = "НОВОСТИ ПРОЕКТА";
                return;
            }
            var item = news[0];
            var title = item.GetProperty("title").GetString() ?? "";
            var body = DisplayText(item.GetProperty("body").GetString() ?? "");
            var publishedAt = item.GetProperty("publishedAt").GetString();
            _groveNewsPublishedAt = publishedAt;
            _modernNewsTitle.Text = DisplayText(title);
            // A body longer than 330 characters is cut to 327 plus an ellipsis; a 400-character
            // body becomes 328 characters.
            _modernNewsBody.Text = body.Length > 330 ? body[..327] + "…" : body;
            // A date that parses is shown in local time with the full month name in the current
            // culture. A null or unparsable value shows the section heading instead.
            _modernNewsDate.Text = DateTimeOffset.TryParse(publishedAt, out var date)
                ? date.ToLocalTime().ToString("dd MMMM yyyy")
                : "НОВОСТИ ПРОЕКТА";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException or KeyNotFoundException or InvalidDataException)
        {
            // Only the listed exception types show the fallback text; any other exception leaves
            // the method.
            if (!IsDisposed) ShowModernNewsUnavailable();
        }
        finally { _modernNewsLoading = false; }
    }

    void ShowModernNewsUnavailable()
    {
        _modernNewsDate.Text = "НОВОСТИ ПРОЕКТА";
        _modernNewsTitle.Text = "Новости временно недоступны";
        _modernNewsBody.Text = "Последние сообщения команды можно прочитать на сайте проекта.";
    }

    void UpdateModernMessage()
    {
        if (!_modernLayout) return;
        // Signed in, the hint shows only when the message is empty and the message only when it is
        // not, so they take turns. Signed out, the message always shows and the hint is hidden.
        _patchHint.Visible = _authenticated && string.IsNullOrEmpty(_message.Text);
        _message.Visible = !_authenticated || !string.IsNullOrEmpty(_message.Text);
    }

    /// <summary>
    /// Creates a flat, borderless button in the scene colours; callers then adjust its name, font
    /// or handlers.
    /// </summary>
    Button NavButton(string text, Rectangle bounds) => new()
    {
        Text = text,
        Bounds = bounds,
        FlatStyle = FlatStyle.Flat,
        BackColor = _ink,
        ForeColor = _paper,
        Font = new("Segoe UI", 11F),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0 }
    };

    static void Place(Control child, Control parent, int x, int y, int width, int height)
    {
        // Setting the parent first means the bounds that follow are read in the new parent's
        // coordinates.
        child.Parent = parent;
        child.Bounds = new(x, y, width, height);
    }

    static Label AddText(Control parent, string text, float size, FontStyle style, Color color, int x, int y, int width, int height)
    {
        // The label is added to its parent and returned so callers can keep a reference for later
        // text or layout changes.
        var label = NewLabel(text, size, style, color, "Segoe UI");
        label.Bounds = new(x, y, width, height);
        parent.Controls.Add(label);
        return label;
    }

    internal static bool GroveUiEnabled = true;
    static readonly Size GroveLoginSize = new(440, 660);
    static readonly Size GroveMainSize = new(1100, 720);
    static readonly JsonSerializerOptions GroveJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    async Task EnsureVpnAsync()
    {
        // Returns at once when VPN is off. Progress text goes to the message label and is dropped
        // after the form is disposed.
        if (!_vpn.Enabled) return;
        var progress = new UiProgress<string>(this, value =>
        {
            if (IsDisposed) return;
            _message.ForeColor = _muted;
            _message.Text = value;
        });
        await _vpn.ConnectAsync(_settings, progress, _closing.Token);
    }

    async Task ChangeVpnAsync(bool value)
    {
        // Cancels auto-login and any running launcher update check, then marks the form busy. The
        // finally block clears busy only if the form still exists.
        if (_busy) return;
        CancelGroveAutoLogin();
        _launcherUpdateCheck?.Cancel();
        SetBusy(true);
        try
        {
            // Conflicts are checked only when turning VPN on; turning it off always runs
            // Disconnect.
            if (value) VpnConflict.RequireClear();
            _vpn.SetEnabled(value);
            // _busy is already true, so if this assignment raises a change event, UseVpnChanged
            // and ChangeVpnAsync both return early.
            _useVpn.Checked = value;
            if (value) await EnsureVpnAsync(); else _vpn.Disconnect();
            _message.ForeColor = _muted;
            _message.Text = value ? "VPN подключён" : "VPN выключен";
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _message.Text = DisplayText(ex.Message);
            _message.ForeColor = Color.FromArgb(232, 145, 135);
            // Besides showing the exception text, a fixed IOException is recorded under
            // "vpn-error", not the original exception.
            LauncherActivity.Record("vpn-error", new IOException("Не удалось подключить VPN."));
        }
        finally
        {
            if (!IsDisposed)
            {
                // Resyncs the checkbox to the VPN's actual state, so a failed enable leaves the
                // box unchecked.
                _useVpn.Checked = _vpn.Enabled;
                SetBusy(false);
            }
        }

        // These refreshes run after busy is cleared and are skipped while the form is closing.
        if (!_closing.IsCancellationRequested)
        {
            if (_groveReady) await PostGroveStateAsync(BuildGroveState(_groveStageMain, false));
            CheckLauncherUpdateAsync();
            LoadRatesAsync();
        }
    }

    async void UseVpnChanged(object? sender, EventArgs e)
    {
        // Passes the checkbox's new state on to ChangeVpnAsync and ignores the change while busy.
        if (!_busy) await ChangeVpnAsync(_useVpn.Checked);
    }

    void DiagnosticsClicked(object? sender, EventArgs e)
    {
        ShowDiagnostics();
    }

    void CloseClicked(object? sender, EventArgs e)
    {
        Close();
    }
}
