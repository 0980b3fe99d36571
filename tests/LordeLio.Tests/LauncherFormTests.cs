using System.Net;
using System.Reflection;
using System.Text;

namespace LordeLio.Tests;

public class LauncherFormTests
{
    private const string News = "{\"news\":[{\"title\":\"Открыт сервер\",\"body\":\"Текст\",\"publishedAt\":\"2026-11-20T18:00:00+03:00\"}]}";
    /// <summary>
    /// exp 3 and weapon 2 appear as "Опыт ×3  ·  Заточка ×2" once signed in.
    /// </summary>
    private const string Rates = "{\"ok\":true,\"rates\":{\"exp\":3,\"weapon\":2,\"fletta\":1.5}}";

    /// <summary>
    /// Answers news, status and login. Any other path gets 404.
    /// </summary>
    private static (int, string) Stub(HttpListenerRequest request)
    {
        if (request.Url!.AbsolutePath == "/api/news") return (200, News);
        if (request.Url.AbsolutePath == "/api/status") return (200, Rates);
        if (request.Url.AbsolutePath != "/api/login") return (404, "{}");
        var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        return body.Contains("\"password\":\"secret\"")
            ? (200, "{\"ok\":true}")
            : (401, "{\"ok\":false,\"message\":\"Неверный пароль для 127.0.0.1\"}");
    }

    [Fact]
    public void OpensBorderlessOnTheLoginScreenWithTheLatestNews()
    {
        UiThread.Run(() =>
        {
            using var launcher = new Launcher(Stub);
            Assert.Equal(FormBorderStyle.None, launcher.Form.FormBorderStyle);
            Assert.Equal(new Size(1100, 720), launcher.Form.ClientSize);
            Assert.True(launcher.Field<Control>("_loginCard").Visible);
            Assert.False(launcher.Field<Control>("_mainBand").Visible);
            launcher.WaitFor(() => launcher.Field<Label>("_modernNewsTitle").Text == "Открыт сервер");
        });
    }

    [Theory]
    [InlineData("", "", "Введите логин и пароль.")]
    [InlineData("player", "wrong", "Неверный пароль для сервер")]
    public void RefusedLoginsExplainWhy(string user, string password, string message)
    {
        UiThread.Run(() =>
        {
            using var launcher = new Launcher(Stub);
            launcher.SignIn(user, password, remember: false);
            launcher.WaitFor(() => launcher.Field<Label>("_message").Text == message);
            Assert.False(launcher.Field<Control>("_mainBand").Visible);
        });
    }

    [Fact]
    public async Task BansAndMaintenanceStopTheLogin()
    {
        var maintenance = false;
        // The lambda reads maintenance on every request, so flipping it later lets the same client
        // see both answers.
        using var server = new LocalServer(_ => maintenance
            ? (503, "{\"ok\":false,\"maintenance\":true}")
            : (403, "{\"ok\":false,\"message\":\"Аккаунт заблокирован.\",\"restriction\":{\"id\":7,\"reason\":\"Читы\",\"expiresAt\":1893456000}}"));
        using var auth = new AuthClient(new LauncherSettings { AuthScheme = "http", AuthHost = "127.0.0.1", AuthPort = server.Port });
        var banned = await Assert.ThrowsAsync<AccessBlockedException>(() => auth.LoginAsync("banned", "secret", default));
        Assert.Equal("Читы", banned.Restriction.Reason);
        Assert.StartsWith("До 01.01.2030", banned.Restriction.Duration);
        maintenance = true;
        await Assert.ThrowsAsync<ServerMaintenanceException>(() => auth.LoginAsync("player", "secret", default));
    }

    [Fact]
    public void SignsInWithRatesRemembersTheLoginAndSwitchesAccount()
    {
        UiThread.Run(() =>
        {
            using (var launcher = new Launcher(Stub))
            {
                launcher.SignIn("player", "secret", remember: true);
                // Sign-in completes asynchronously, and its continuations only run while WaitFor
                // pumps messages.
                launcher.WaitFor(() => launcher.Field<Label>("_account").Text == "Аккаунт: player");
                launcher.WaitFor(() => launcher.Field<Label>("_ratesMain").Text.StartsWith("Опыт ×3  ·  Заточка ×2"));
                Assert.Equal("●  Сервер доступен", launcher.Field<Label>("_serverStatus").Text);
                launcher.Field<Button>("_switchAccount").PerformClick();
                Assert.True(launcher.Field<Control>("_loginCard").Visible);
                // Switching account clears the user name field. The next window still gets the
                // remembered login, so the stored login survives the switch.
                Assert.Equal("", launcher.Field<TextBox>("_username").Text);
            }
            using var next = new Launcher(Stub);
            Assert.Equal("player", next.Field<TextBox>("_username").Text);
            Assert.Equal("secret", next.Field<TextBox>("_password").Text);
            Assert.True(next.Field<CheckBox>("_rememberLogin").Checked);
        });
    }

    [Fact]
    public void GameSettingsOpenCloseWithEscapeAndSurviveARestart()
    {
        UiThread.Run(() =>
        {
            using (var launcher = new Launcher(Stub))
            {
                launcher.Field<Button>("_modernSettingsButton").PerformClick();
                Assert.True(launcher.Field<Control>("_modernSettings").Visible);
                launcher.Field<ComboBox>("_renderer").SelectedIndex = 1;
                launcher.Field<ComboBox>("_frameLimit").SelectedIndex = 2;
                launcher.Field<ComboBox>("_textureQuality").SelectedIndex = 1;
                launcher.Field<CheckBox>("_reshade").Checked = false;
                launcher.Field<ComboBox>("_gameResolution").SelectedIndex = 1;
                launcher.Field<ComboBox>("_gameWindowMode").SelectedIndex = 1;
                // The language is changed through the private method rather than through a
                // control.
                launcher.Invoke("ChangeGameLanguage", GameLanguage.Find("tr")!);
                // An empty Message is enough here. ProcessCmdKey returns true when Escape is
                // handled.
                var escape = new Message();
                Assert.True((bool)launcher.Invoke("ProcessCmdKey", escape, Keys.Escape));
                Assert.False(launcher.Field<Control>("_modernSettings").Visible);
            }
            using var next = new Launcher(Stub);
            Assert.Equal(1, next.Field<ComboBox>("_renderer").SelectedIndex);
            Assert.Equal(2, next.Field<ComboBox>("_frameLimit").SelectedIndex);
            Assert.Equal(1, next.Field<ComboBox>("_textureQuality").SelectedIndex);
            Assert.False(next.Field<CheckBox>("_reshade").Checked);
            Assert.Equal(1, next.Field<ComboBox>("_gameResolution").SelectedIndex);
            Assert.Equal(1, next.Field<ComboBox>("_gameWindowMode").SelectedIndex);
            Assert.Equal("tr", next.Field<GameLanguage>("_selectedLanguage").Code);
        });
    }

    [Fact]
    public void RegistrationLinkNeedsAnHttpsSite()
    {
        UiThread.Run(() =>
        {
            // An http registration link is treated as not configured.
            using var launcher = new Launcher(Stub, registrationUrl: "http://lordelio.example/register");
            launcher.Field<Button>("_register").PerformClick();
            Assert.Equal("Сайт регистрации пока не подключён.", launcher.Field<Label>("_message").Text);
        });
    }

    [Theory]
    [InlineData("https://lordelio.example/api/status", true)]
    [InlineData("http://127.0.0.1:8787/api/status", true)]
    [InlineData("http://lordelio.example/api/status", false)]
    public void OnlyHttpsOrThisMachineIsTrusted(string url, bool trusted)
    {
        var error = Record.Exception(() => LauncherSettings.RequireTrustedTransport(new Uri(url)));
        Assert.Equal(trusted, error is null);
        if (!trusted) Assert.IsType<InvalidDataException>(error);
    }

    /// <summary>
    /// One thread owns every window the tests open, because the window's awaits resume through
    /// that thread's message queue, which WaitFor pumps.
    /// </summary>
    private static class UiThread
    {
        /// <summary>
        /// Filled by Run on any thread and drained only by the single UI thread.
        /// </summary>
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = [];

        static UiThread()
        {
            var thread = new Thread(() =>
            {
                foreach (var action in Work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            // WinForms windows need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            // The error is carried back and rethrown on the caller's thread with its original
            // stack, so xUnit reports it against the test.
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try { action(); }
                catch (Exception exception) { error = exception; }
                finally { done.Set(); }
            });
            // Blocks the test until the action has finished on the UI thread.
            done.Wait();
            if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    /// <summary>
    /// The launcher window against a local server: launcher.json beside the tests points at it
    /// while the window lives.
    /// </summary>
    private sealed class Launcher : IDisposable
    {
        private readonly LocalServer _server;
        private readonly string _settings = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        private readonly string _original;

        public Launcher(Func<HttpListenerRequest, (int, string)> answer, string registrationUrl = "https://lordelio.example/register")
        {
            _server = new LocalServer(answer);
            _original = File.ReadAllText(_settings);
            // launcher.json must contain the literals "8787" and the registration URL for these
            // replacements to take effect.
            File.WriteAllText(_settings, _original.Replace("8787", _server.Port.ToString())
                .Replace("https://lordelio.example/register", registrationUrl));
            Form = new LauncherForm();
            Form.Show();
        }

        public LauncherForm Form { get; }

        /// <summary>
        /// GetField returns null for a renamed field, which then fails here with a
        /// NullReferenceException.
        /// </summary>
        public T Field<T>(string name) =>
            (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

        public object Invoke(string method, params object[] arguments) =>
            typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, arguments)!;

        public void SignIn(string user, string password, bool remember)
        {
            Field<TextBox>("_username").Text = user;
            Field<TextBox>("_password").Text = password;
            Field<CheckBox>("_rememberLogin").Checked = remember;
            Field<Button>("_login").PerformClick();
        }

        /// <summary>
        /// Pumps the window's messages until the condition holds, for at most ten seconds.
        /// </summary>
        public void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < until)
            {
                // DoEvents runs the window's queued continuations on this thread.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checked once more, so a timeout fails with the condition's final state.
            Assert.True(condition());
        }

        public void Dispose()
        {
            Form.Dispose();
            _server.Dispose();
            // The original settings are restored only after the window and server are gone.
            File.WriteAllText(_settings, _original);
        }
    }
}
