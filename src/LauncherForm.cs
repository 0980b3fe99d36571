/*
 * Builds the launcher window's whole control tree: a client-sized backdrop panel with background
 * image, logo and tint, a title strip with minimize, close and diagnostics buttons, a lower band
 * with account status, update progress, graphics options and the play button, and a login card
 * laid over it. Saved per-game preferences (renderer, FPS limit, texture quality, ReShade) are
 * read from their stores and applied to the controls before their change handlers are attached, so
 * filling in the initial values saves nothing; later user changes are saved straight back.
 * Left-button drags on the backdrop or title move the window through a shared offset field.
 * Helpers create the window buttons, style the primary buttons and make transparent labels.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LordeLio {
    internal sealed partial class LauncherForm : Form {
        /// <summary>
        /// Creates every classic-layout control and attaches it to a parent, then hands the same
        /// stage to BuildModernUi and finally calls ShowStage(false). Most band controls are also
        /// registered in _mainView and most login-card controls in _loginView. Coordinates are
        /// fixed pixels relative to each control's parent, so moving a control means editing its
        /// numbers here.
        /// </summary>
        private void BuildUi() {
            // The stage fills the client area at the origin and is the parent of everything else,
            // so its tint colour and opacity, parsed from the theme, sit behind all other
            // controls.
            ScenicPanel stage = new ScenicPanel(
                LauncherTheme.ParseColor(_theme.BackdropTintColor),
                _theme.BackdropTintOpacity) { Location = Point.Empty, Size = ClientSize };
            // Background and logo assets are resolved relative to the application's base directory
            // rather than the working directory.
            stage.Scene = _theme.LoadBackground(AppContext.BaseDirectory);
            stage.Logo = _theme.LoadLogo(AppContext.BaseDirectory);
            Controls.Add(stage);
            // The stage and the title label share the same three drag handlers, so pressing on
            // either moves the window; without wiring the label too, clicks on it would not reach
            // the stage's handlers.
            stage.MouseDown += BeginDrag;
            stage.MouseMove += ContinueDrag;
            stage.MouseUp += EndDrag;
            _title.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _title.ForeColor = _muted;
            _title.BackColor = Color.Transparent;
            _title.Text = _theme.BrandName.ToUpperInvariant();
            _title.Location = new Point(18, 15);
            _title.Size = new Size(360, 22);
            stage.Controls.Add(_title);
            _title.MouseDown += BeginDrag;
            _title.MouseMove += ContinueDrag;
            _title.MouseUp += EndDrag;
            // The two window buttons are 36 px wide and sit 42 px apart (1010 and 1052), which
            // leaves a 6 px gap; the diagnostics button ends at 852 + 148 = 1000, just left of the
            // minimize button.
            Button minimize = WindowButton("−", "Свернуть", new Point(1010, 8));
            minimize.Click += (_, __) => WindowState = FormWindowState.Minimized;
            stage.Controls.Add(minimize);
            Button close = WindowButton("×", "Закрыть", new Point(1052, 8));
            close.Click += (_, __) => Close();
            stage.Controls.Add(close);
            _diagnostics.Name = "Diagnostics";
            _diagnostics.Text = "Диагностика";
            _diagnostics.Location = new Point(852, 9);
            _diagnostics.Size = new Size(148, 30);
            _diagnostics.FlatStyle = FlatStyle.Flat;
            _diagnostics.FlatAppearance.BorderSize = 0;
            _diagnostics.ForeColor = _link;
            _diagnostics.BackColor = _ink;
            _diagnostics.Font = new Font("Segoe UI", 9F);
            _diagnostics.Cursor = Cursors.Hand;
            _diagnostics.Click += (_, __) => ShowDiagnostics();
            _tooltips.SetToolTip(_diagnostics,
                "Сохранить отчёт о запуске или вылете для поддержки");
            stage.Controls.Add(_diagnostics);
            // The band spans the client width minus 16 px on each side, starting at x = 16.
            _mainBand = new RoundedPanel {
                Name = "MainBand",
                Location = new Point(16, 414),
                Size = new Size(ClientSize.Width - 32, 238),
                SurfaceColor = _ink
            };
            // In the classic layout two faint vertical lines split the band into three columns:
            // account info (x 28–323), progress and texture quality (x 366–712), and play,
            // renderer and FPS controls (x 772–1039). The pen has alpha 65 and is disposed after
            // each paint. Nothing is drawn while _modernLayout is set.
            _mainBand.Paint += (_, e) => {
                if (_modernLayout) return;
                using (Pen divider = new Pen(Color.FromArgb(65, 136, 146, 150))) {
                    e.Graphics.DrawLine(divider, 336, 27, 336, 208);
                    e.Graphics.DrawLine(divider, 734, 27, 734, 208);
                }
            };
            stage.Controls.Add(_mainBand);
            _mainView.Add(_mainBand);
            _version.Text = "ВЕРСИЯ КЛИЕНТА: ЛОКАЛЬНАЯ  /  RU";
            _version.ForeColor = _muted;
            _version.Font = new Font("Segoe UI", 8F);
            _version.BackColor = Color.Transparent;
            _version.TextAlign = ContentAlignment.MiddleRight;
            _version.AutoEllipsis = true;
            _version.Location = new Point(770, 212);
            _version.Size = new Size(270, 22);
            _mainBand.Controls.Add(_version);
            _mainView.Add(_version);
            // The card spans y 262–647 and the band y 414–652, so they overlap; BringToFront below
            // keeps the card drawn above the band and receiving clicks in the shared area.
            RoundedPanel loginCard = new RoundedPanel {
                Name = "LoginCard",
                Location = new Point(340, 262),
                Size = new Size(420, 385),
                SurfaceColor = _ink
            };
            stage.Controls.Add(loginCard);
            loginCard.BringToFront();
            _loginCard = loginCard;
            _loginView.Add(loginCard);
            _account.Location = new Point(28, 47);
            _account.Size = new Size(275, 22);
            _account.ForeColor = _paper;
            _account.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _account.AutoEllipsis = true;
            _mainBand.Controls.Add(_account);
            _mainView.Add(_account);
            _serverStatus.Location = new Point(28, 79);
            _serverStatus.Size = new Size(275, 22);
            _serverStatus.ForeColor = _muted;
            _serverStatus.Font = new Font("Segoe UI", 9F);
            _mainBand.Controls.Add(_serverStatus);
            _mainView.Add(_serverStatus);
            _ratesMain.Text = "Рейты: загрузка…";
            _ratesMain.Location = new Point(28, 111);
            _ratesMain.Size = new Size(295, 42);
            _ratesMain.ForeColor = _paper;
            _ratesMain.Font = new Font("Segoe UI", 8F);
            _ratesMain.AutoEllipsis = true;
            _mainBand.Controls.Add(_ratesMain);
            _mainView.Add(_ratesMain);
            Label enterTitle = NewLabel("ВОЙТИ В ИГРУ", 13F, FontStyle.Bold,
                LauncherTheme.ParseColor(_theme.EyebrowColor), "Segoe UI");
            enterTitle.Location = new Point(42, 21);
            enterTitle.Size = new Size(336, 28);
            loginCard.Controls.Add(enterTitle);
            // Each AddField call passes a caption, the input control, x, y, width and a flag that
            // is true only for the password field.
            AddField(loginCard, "АККАУНТ", _username, 42, 58, 336, false);
            AddField(loginCard, "ПАРОЛЬ", _password, 42, 138, 336, true);
            _rememberLogin.Name = "RememberLogin";
            _rememberLogin.Text = "Запомнить логин и пароль";
            _rememberLogin.Location = new Point(42, 216);
            _rememberLogin.Size = new Size(336, 22);
            _rememberLogin.ForeColor = _paper;
            _rememberLogin.BackColor = _ink;
            _rememberLogin.Font = new Font("Segoe UI", 9F);
            _rememberLogin.Cursor = Cursors.Hand;
            loginCard.Controls.Add(_rememberLogin);
            _loginView.Add(_rememberLogin);
            StylePrimaryButton(_login, "ВОЙТИ", new Point(42, 246));
            _login.Size = new Size(336, 52);
            // Async lambdas are fire-and-forget event handlers; an exception thrown by LoginAsync
            // after its first await is not caught here.
            _login.Click += async (_, __) => await LoginAsync();
            loginCard.Controls.Add(_login);
            _loginView.Add(_login);
            _register.Name = "RegisterAccount";
            _register.Text = "СОЗДАТЬ АККАУНТ";
            _register.Location = new Point(42, 306);
            _register.Size = new Size(336, 44);
            _register.ForeColor = _paper;
            _register.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            _register.Click += (_, __) => OpenRegistration();
            // The tooltip text is chosen once, during construction, from HasRegistrationUrl; it is
            // not refreshed by this method if that result later changes.
            _tooltips.SetToolTip(_register, HasRegistrationUrl()
                ? "Открыть сайт регистрации"
                : "Сайт регистрации пока не подключён");
            loginCard.Controls.Add(_register);
            _loginView.Add(_register);
            StylePrimaryButton(_play, "ИГРАТЬ", new Point(772, 80));
            _play.Size = new Size(267, 57);
            // One button serves two roles. While _needsInstall is set, a click starts choosing an
            // install directory; otherwise it launches the game.
            _play.Click += async (_, __) => {
                if (_needsInstall) await ChooseInstallDirectoryAsync();
                else await PlayAsync();
            };
            _mainBand.Controls.Add(_play);
            _mainView.Add(_play);
            _rendererLabel.Text = "РЕНДЕР";
            _rendererLabel.ForeColor = _muted;
            _rendererLabel.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            _rendererLabel.Location = new Point(772, 143);
            _rendererLabel.Size = new Size(167, 18);
            _mainBand.Controls.Add(_rendererLabel);
            _mainView.Add(_rendererLabel);
            _renderer.Name = "RendererMode";
            _renderer.AccessibleName = "Рендер";
            _renderer.BackColor = _field;
            _renderer.ForeColor = _paper;
            _renderer.Font = new Font("Segoe UI", 9F);
            _renderer.Location = new Point(772, 163);
            _renderer.Size = new Size(167, 28);
            // Items are added in the order Enum.GetValues returns, which is ascending by
            // underlying value, and the stored mode is cast straight to an index. Index and enum
            // value therefore line up only while RendererMode's values run 0, 1, 2 and so on. For
            // example, a stored value of 2 selects the third item.
            _renderer.Items.AddRange(Enum.GetValues<RendererMode>()
                .Select(RendererManager.ModeLabel).ToArray());
            // The saved mode is applied before SelectedIndexChanged is subscribed, so this initial
            // selection does not write the value back to the store.
            _renderer.SelectedIndex = (int)RendererModeStore.ForGame(_gameDirectory).Load();
            _renderer.SelectedIndexChanged += (_, __) => {
                // While _loadingClientPreferences is set, selection changes are ignored and
                // nothing is saved.
                if (_loadingClientPreferences) return;
                // A failed save does not revert the selection. The error is shown in the login
                // card's message label in a reddish colour, with its text passed through
                // DisplayText.
                try { RendererModeStore.ForGame(_gameDirectory).Save((RendererMode)_renderer.SelectedIndex); }
                catch (Exception error) {
                    _message.Text = "Не удалось сохранить рендер: " + DisplayText(error.Message);
                    _message.ForeColor = Color.FromArgb(232, 145, 135);
                 }
             };
             _tooltips.SetToolTip(_renderer,
                "Выбирайте версию Vulkan, которую поддерживает видеодрайвер. " +
                "Режим применяется при следующем запуске игры.");
              _mainBand.Controls.Add(_renderer);
              _mainView.Add(_renderer);
              // Performance settings are loaded once and feed both the FPS-limit and
              // texture-quality combos below.
              ClientPerformanceSettings performance = ClientPerformanceStore.ForGame(_gameDirectory).Load();
              _frameLimitLabel.Text = "ЛИМИТ FPS";
              _frameLimitLabel.ForeColor = _muted;
              _frameLimitLabel.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
              _frameLimitLabel.Location = new Point(949, 143);
              _frameLimitLabel.Size = new Size(90, 18);
              _mainBand.Controls.Add(_frameLimitLabel);
              _mainView.Add(_frameLimitLabel);
              _frameLimit.Name = "FrameLimit";
              _frameLimit.AccessibleName = "Лимит FPS";
              _frameLimit.BackColor = _field;
              _frameLimit.ForeColor = _paper;
              _frameLimit.Font = new Font("Segoe UI", 9F);
              _frameLimit.Location = new Point(949, 163);
              _frameLimit.Size = new Size(90, 28);
              // A limit of 0 is displayed as "Нет" (none). Every other limit is shown as its
              // number, in the same order as FrameLimits.
              _frameLimit.Items.AddRange(ClientPerformanceStore.FrameLimits.Select(limit =>
                  limit == 0 ? "Нет" : limit.ToString()).ToArray());
              // If the stored FpsLimit is not one of FrameLimits, IndexOf returns -1 and the combo
              // shows no selection.
              _frameLimit.SelectedIndex = Array.IndexOf(ClientPerformanceStore.FrameLimits, performance.FpsLimit);
              _tooltips.SetToolTip(_frameLimit,
                  "Ограничение частоты кадров. Работает с Direct3D 9 и Vulkan; применяется при следующем запуске игры.");
              _mainBand.Controls.Add(_frameLimit);
              _mainView.Add(_frameLimit);
              _textureQualityLabel.Text = "КАЧЕСТВО ГРАФИКИ";
              _textureQualityLabel.ForeColor = _muted;
              _textureQualityLabel.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
              _textureQualityLabel.Location = new Point(366, 143);
              _textureQualityLabel.Size = new Size(346, 18);
              _mainBand.Controls.Add(_textureQualityLabel);
              _mainView.Add(_textureQualityLabel);
              _textureQuality.Name = "TextureQuality";
              _textureQuality.AccessibleName = "Качество графики";
              _textureQuality.BackColor = _field;
              _textureQuality.ForeColor = _paper;
              _textureQuality.Font = new Font("Segoe UI", 9F);
              _textureQuality.Location = new Point(366, 163);
              _textureQuality.Size = new Size(346, 28);
              _textureQuality.Items.AddRange(new[] { "Обычное — исходные текстуры", "Больше FPS — облегчённые текстуры карт" });
              // Index 1 means SmallMapTextures is true and index 0 means false, so the item order
              // above must stay matched to that flag.
              _textureQuality.SelectedIndex = performance.SmallMapTextures ? 1 : 0;
              _tooltips.SetToolTip(_textureQuality,
                  "Больше FPS: разрешение текстур карт уменьшается вдвое при загрузке. " +
                  "Прозрачность и mipmap сохраняются. Применяется при следующем запуске игры.");
              _mainBand.Controls.Add(_textureQuality);
              _mainView.Add(_textureQuality);
              // Both handlers are attached only after both initial selections are set, so loading
              // the stored values triggers no save. Either combo changing saves the combined
              // settings.
              _frameLimit.SelectedIndexChanged += (_, __) => SavePerformanceSettings();
              _textureQuality.SelectedIndexChanged += (_, __) => SavePerformanceSettings();
              _reshade.Name = "ReShadeEnabled";
              _reshade.Text = "ReShade: улучшить изображение";
              _reshade.ForeColor = _paper;
              _reshade.BackColor = _ink;
              _reshade.Font = new Font("Segoe UI", 9F);
              _reshade.Location = new Point(772, 193);
              _reshade.Size = new Size(267, 23);
            // The checkbox state is loaded before CheckedChanged is subscribed, and the handler
            // follows the renderer's pattern: it skips while preferences are loading and reports a
            // failed save in the message label without unchecking.
            _reshade.Checked = ReShadePreferenceStore.ForGame(_gameDirectory).Load();
            _reshade.CheckedChanged += (_, __) => {
                if (_loadingClientPreferences) return;
                try { ReShadePreferenceStore.ForGame(_gameDirectory).Save(_reshade.Checked); }
                catch (Exception error) {
                    _message.Text = "Не удалось сохранить ReShade: " + DisplayText(error.Message);
                    _message.ForeColor = Color.FromArgb(232, 145, 135);
                 }
             };
            _tooltips.SetToolTip(_reshade,
                "Лёгкий цветовой пресет. Первый запуск скачает ReShade с официального сайта. FPS может снизиться.");
            _mainBand.Controls.Add(_reshade);
            _mainView.Add(_reshade);
            _message.Location = new Point(42, 357);
            _message.Size = new Size(336, 22);
            _message.ForeColor = _muted;
            _message.Font = new Font("Segoe UI", 9F);
            _message.BackColor = Color.Transparent;
            _message.AutoEllipsis = true;
            loginCard.Controls.Add(_message);
            // The message label is 336 px wide with AutoEllipsis, so long errors get cut off;
            // mirroring the full text into its tooltip keeps it readable on hover.
            _message.TextChanged += (_, __) =>
                _tooltips.SetToolTip(_message, _message.Text);
            _updateStatus.Text = "ПОДГОТОВКА КЛИЕНТА";
            _updateStatus.ForeColor = _paper;
            _updateStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _updateStatus.Location = new Point(366, 50);
            _updateStatus.Size = new Size(295, 22);
            _updateStatus.AutoEllipsis = true;
            _mainBand.Controls.Add(_updateStatus);
            _mainView.Add(_updateStatus);
            _percent.Text = "0%";
            _percent.ForeColor = _paper;
            _percent.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _percent.TextAlign = ContentAlignment.MiddleRight;
            _percent.Location = new Point(670, 50);
            _percent.Size = new Size(42, 22);
            _mainBand.Controls.Add(_percent);
            _mainView.Add(_percent);
            // The fill is a child of the 346×6 track, so its location is relative to the track and
            // it starts at the left edge with zero width.
            _progressTrack.Location = new Point(366, 84);
            _progressTrack.Size = new Size(346, 6);
            _progressTrack.BackColor = LauncherTheme.ParseColor(_theme.ProgressTrackColor);
            _progressFill.Location = Point.Empty;
            _progressFill.Size = new Size(0, 6);
            _progressFill.BackColor = _accent;
            _progressTrack.Controls.Add(_progressFill);
            _mainBand.Controls.Add(_progressTrack);
            _mainView.Add(_progressTrack);
            _patchHint.Text = "Проверка файлов клиента";
            _patchHint.ForeColor = _muted;
            _patchHint.Font = new Font("Segoe UI", 8F);
            _patchHint.Location = new Point(366, 101);
            _patchHint.Size = new Size(180, 22);
            _mainBand.Controls.Add(_patchHint);
            _mainView.Add(_patchHint);
            _check.Text = "Полная проверка";
            _check.Location = new Point(552, 97);
            _check.Size = new Size(160, 30);
            _check.FlatStyle = FlatStyle.Flat;
            _check.FlatAppearance.BorderSize = 0;
            _check.ForeColor = _link;
            _check.BackColor = Color.Transparent;
            _check.Font = new Font("Segoe UI", 8F, FontStyle.Underline);
            _check.Cursor = Cursors.Hand;
            // true is passed to CheckFilesAsync for the full check offered by this link.
            _check.Click += async (_, __) => await CheckFilesAsync(true);
            _tooltips.SetToolTip(_check,
                "Заново проверить SHA-256 всех файлов и восстановить повреждённые.");
            _mainBand.Controls.Add(_check);
            _mainView.Add(_check);
            _switchAccount.Text = "Сменить аккаунт";
            _switchAccount.Location = new Point(28, 186);
            _switchAccount.Size = new Size(180, 29);
            _switchAccount.FlatStyle = FlatStyle.Flat;
            _switchAccount.FlatAppearance.BorderSize = 0;
            _switchAccount.ForeColor = _link;
            _switchAccount.BackColor = Color.Transparent;
            _switchAccount.Font = new Font("Segoe UI", 8F, FontStyle.Underline);
            _switchAccount.TextAlign = ContentAlignment.MiddleLeft;
            _switchAccount.Cursor = Cursors.Hand;
            _switchAccount.Click += (_, __) => ReturnToLogin();
            _mainBand.Controls.Add(_switchAccount);
            _mainView.Add(_switchAccount);
            // The modern layout is built on the same stage after every classic control exists,
            // then ShowStage(false) runs last.
            BuildModernUi(stage);
            ShowStage(false);
        }

        /// <summary>
        /// Only the "×" symbol yields the close variant and the name "CloseWindow"; any other
        /// symbol becomes a secondary button named "MinimizeWindow". TabStop is false, so keyboard
        /// tabbing skips these buttons, and the tooltip text doubles as the accessible name.
        /// </summary>
        private Button WindowButton(string symbol, string tooltip, Point location) {
            Button button = new SmoothButton {
                Variant = symbol == "×" ? ButtonVariant.Close : ButtonVariant.Secondary,
                Name = symbol == "×" ? "CloseWindow" : "MinimizeWindow", AccessibleName = tooltip,
                Text = symbol, Location = location, Size = new Size(36, 32),
                ForeColor = _paper, Font = new Font("Segoe UI", 15F),
                TabStop = false, Cursor = Cursors.Hand
            };
            _tooltips.SetToolTip(button, tooltip);
            return button;
        }

        /// <summary>
        /// Stores the cursor's screen position minus the window's top-left corner, meaning where
        /// inside the window the user grabbed it. Only the left button starts a drag. For example,
        /// with the window at (100, 50) and a press at screen (130, 60), the offset is (30, 10).
        /// </summary>
        private void BeginDrag(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left)
                _dragOffset = new Point(
                    Cursor.Position.X - Left,
                    Cursor.Position.Y - Top);
        }

        /// <summary>
        /// Keeps the grabbed point under the cursor by placing the window at the cursor position
        /// minus the stored offset. Continuing the example, moving the cursor to (200, 90) puts the
        /// window at (170, 80). Movement without a prior left press, or with the left button
        /// released, does nothing.
        /// </summary>
        private void ContinueDrag(object sender, MouseEventArgs e) {
            if (_dragOffset.HasValue && e.Button == MouseButtons.Left) {
                Point offset = _dragOffset.Value;
                Location = new Point(
                    Cursor.Position.X - offset.X,
                    Cursor.Position.Y - offset.Y);
            }
        }

        /// <summary>
        /// Any button release clears the offset, so the next move event cannot drag until a new
        /// left press records one.
        /// </summary>
        private void EndDrag(object sender, MouseEventArgs e) {
            _dragOffset = null;
        }

        /// <summary>
        /// Sets a default 320×48 size, but both callers in BuildUi override it right afterwards
        /// (336×52 for login and 267×57 for play).
        /// </summary>
        private void StylePrimaryButton(Button button, string text, Point location) {
            button.Text = text;
            button.Location = location;
            button.Size = new Size(320, 48);
            button.BackColor = _accent;
            button.ForeColor = _paper;
            button.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Returns an unpositioned label with a transparent background and ellipsis on overflow;
        /// the caller must set Location and Size and add it to a parent.
        /// </summary>
        private static Label NewLabel(string text, float size, FontStyle style, Color color, string fontFamily = "Segoe UI") {
            return new Label {
                Text = text,
                BackColor = Color.Transparent,
                ForeColor = color,
                Font = new Font(fontFamily, size, style),
                AutoEllipsis = true
            };
        }
    }
}
