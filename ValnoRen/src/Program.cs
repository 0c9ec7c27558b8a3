using System.Windows;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.UI.Localization;
using ValnoRen.Data;
using ValnoRen.Platform;
using ValnoRen.Station;
using ValnoRen.Strings;
using ValnoRen.Ui;
using ValnoRen.Voice;

namespace ValnoRen;

/// <summary>Start of the app: the object root, one window, the sign-in view until someone signs in, then the board.</summary>
public static class Program
{
    /// <summary>Sign-in options handed to <see cref="GarvoraAuthApp.Create"/>.</summary>
    public static SocialSignInOptions? Social => null;

    [STAThread]
    public static void Main()
    {
        var layout = AppDataLayout.Default();
        var log = new FileCoreLog(Path.Combine(layout.Root, "kds.log"));
        // The board takes the current context when it is created: the window thread's, so its events run there.
        SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext());
        var host = KdsHost.Create(layout, log);
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var window = new Window { Title = KdsStrings.AppTitle, Width = 1280, Height = 800 };
        KdsVoiceHost? voice = null;
        KdsShell? shell = null;
        Action? showStation = null;

        // One shell for the whole run: after a sign-out and sign-in the same shell is shown again.
        void ShowBoard()
        {
            if (shell is null)
            {
                voice = new KdsVoiceHost(host.Board, host.Auth.Sessions, log);
                shell = new KdsShell(host.Board, SignOutAsync, voice, host.Cooks);
                shell.SettingsChanged += s => ScreenPlatform.ApplyKiosk(window, s.KioskMode);
            }
            window.Content = shell;
        }

        async Task SignOutAsync()
        {
            // In station mode nobody is signed in: the button leads to the sign-in view, and the board runs on
            // station trust until a human signs in.
            if (host.Board.Ui.StationMode)
            {
                ShowSignIn();
                return;
            }
            await host.SignOutAsync();
            await ShowStartAsync();
        }

        async Task ShowStartAsync()
        {
            // A session kept from the last run goes straight to the board.
            if (host.Auth.Sessions.IsSignedIn)
            {
                await SignedInAsync();
                return;
            }
            // Without a person the board runs on station trust when this machine's station can hold it.
            if (host.Station.CanHoldBoard && host.Station.Place is { } place)
            {
                await host.Board.OnStationModeAsync(place.ToLocation());
                ShowBoard();
                return;
            }
            ShowSignIn();
        }

        // The sign-in view; the station chip in its corner opens the station screen over it.
        void ShowSignIn()
        {
            var palette = KdsPalette.Of(KdsAppearance.Default);
            var labels = KdsStationLabels.Of(GarvoraLanguage.Current);
            var layer = new ContentControl();
            void StationScreen(bool busy = false, string? error = null)
            {
                showStation = () => StationScreen(busy, error);
                layer.Content = new KdsStationScreen(palette, labels,
                    new KdsStationView(host.Station.Status()!, host.Station.Place?.DisplayName ?? "", true, busy, error),
                    async () => await PrepareAsync(), null, () => (showStation, layer.Content) = (null, null));
            }
            // Prepare runs with nobody signed in, for the station's own place or the location this screen was last set to.
            async Task PrepareAsync()
            {
                var location = host.Station.Place?.ToLocation()
                    ?? (host.Prefs.Load().LocationFilter is { } id ? new KdsStationPlace(id).ToLocation() : null);
                if (location is null)
                {
                    StationScreen(error: KdsStationLines.ChooseLocation);
                    return;
                }
                StationScreen(busy: true);
                try
                {
                    await host.Station.RegisterAsync(location, host.Sync.InstallationId, Environment.MachineName);
                    StationScreen();
                    await ShowStartAsync();
                }
                catch (Exception e) { StationScreen(error: KdsStationRuntime.ErrorCode(e)); }
            }
            var chip = KdsStationScreen.Chip(palette, labels, host.Station.Status(), () => StationScreen());
            chip.HorizontalAlignment = HorizontalAlignment.Right;
            chip.VerticalAlignment = VerticalAlignment.Top;
            chip.Margin = new Thickness(12);
            var root = new Grid();
            root.Children.Add(SignInView(async (email, password) =>
            {
                await host.Auth.Gateway.SignInAsync(email, password);
                await SignedInAsync();
            }));
            root.Children.Add(chip);
            root.Children.Add(layer);
            window.Content = root;
        }

        async Task SignedInAsync()
        {
            await host.OnSignedInAsync();
            host.HumanSignedIn = true;
            await host.Board.OnSignedInAsync();
            ShowBoard();
        }

        host.Station.Start();
        // The station's stored place follows the account's locations each time the board loads a new list.
        IReadOnlyList<LocationInfo>? placeLocations = null;
        host.Board.Changed += ui => { if (ui.Locations != placeLocations) host.Station.RememberPlace(placeLocations = ui.Locations); };
        // Station changes (refresh, revocation, kitchen roster) reach the cook view and an open station screen.
        host.Station.Changed += () => window.Dispatcher.BeginInvoke(() =>
        {
            host.Cooks.Publish();
            showStation?.Invoke();
        });
        ScreenPlatform.KeepScreenOn(true);
        window.Loaded += async (_, _) => await ShowStartAsync();
        // A minimised window hides the screen; when it comes back the board refreshes the orders.
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Minimized) host.Board.OnScreenHidden();
            else host.Board.OnScreenVisible();
        };
        // The dispose awaits on this thread's context, so it runs without blocking it; the app ends after it.
        window.Closed += async (_, _) =>
        {
            try
            {
                if (voice is not null) await voice.DisposeAsync();
                await host.DisposeAsync();
            }
            finally { app.Shutdown(); }
        };
        app.Run(window);
    }

    /// <summary>The app's own sign-in view: e-mail, password, a sign-in button and an error line.</summary>
    private static UIElement SignInView(Func<string, string, Task> signIn)
    {
        var email = new TextBox { MinWidth = 280, Margin = new Thickness(0, 4, 0, 12) };
        var password = new PasswordBox { MinWidth = 280, Margin = new Thickness(0, 4, 0, 12) };
        var error = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        var button = new Button { Content = KdsStrings.SignIn, IsDefault = true, Padding = new Thickness(16, 6, 16, 6) };
        button.Click += async (_, _) =>
        {
            error.Text = "";
            if (email.Text.Trim().Length == 0 || password.Password.Length == 0)
            {
                error.Text = KdsStrings.InvalidCredentials;
                return;
            }
            button.IsEnabled = false;
            try { await signIn(email.Text.Trim(), password.Password); }
            catch (Exception) { error.Text = KdsStrings.ErrorSignInFailed; }
            finally { button.IsEnabled = true; }
        };
        var panel = new StackPanel { Width = 320, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = KdsStrings.SignIn, FontSize = 24, Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(new TextBlock { Text = KdsStrings.Email });
        panel.Children.Add(email);
        panel.Children.Add(new TextBlock { Text = KdsStrings.Password });
        panel.Children.Add(password);
        panel.Children.Add(button);
        panel.Children.Add(error);
        return panel;
    }
}
