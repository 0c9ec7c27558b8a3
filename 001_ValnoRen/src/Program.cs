using System.Windows;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using ValnoRen.Platform;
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
        var host = KdsHost.Create(layout, log);
        var app = new Application();
        var window = new Window { Title = KdsStrings.AppTitle, Width = 1280, Height = 800 };
        KdsVoiceHost? voice = null;

        void ShowBoard()
        {
            voice ??= new KdsVoiceHost(host.Board, host.Auth.Sessions, log);
            var shell = new KdsShell(host.Board, SignOutAsync, voice);
            shell.SettingsChanged += s => ScreenPlatform.ApplyKiosk(window, s.KioskMode);
            window.Content = shell;
        }

        async Task SignOutAsync()
        {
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
            window.Content = SignInView(async (email, password) =>
            {
                await host.Auth.Gateway.SignInAsync(email, password);
                await SignedInAsync();
            });
        }

        async Task SignedInAsync()
        {
            await host.OnSignedInAsync();
            host.HumanSignedIn = true;
            await host.Board.OnSignedInAsync();
            ShowBoard();
        }

        host.Station.Start();
        ScreenPlatform.KeepScreenOn(true);
        window.Loaded += async (_, _) => await ShowStartAsync();
        window.Closed += (_, _) =>
        {
            voice?.DisposeAsync();
            host.DisposeAsync().AsTask().GetAwaiter().GetResult();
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
