/*
 * Drives the sign-in screen. Password sign-in and account creation go through
 * RunWithCredentialsAsync, which needs both fields filled before handing on to RunAsync; Google
 * sign-in goes straight to RunAsync. RunAsync refuses to call the session manager while Supabase
 * is not configured and turns any exception into StatusMessage.
 */
using BrileZa.Windows.App.Services;
using BrileZa.Windows.Core.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrileZa.Windows.App.ViewModels;

public sealed partial class SignInViewModel(SessionManager sessions) : ObservableObject
{
    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string? _statusMessage;

    public SupabaseSettings Configuration => sessions.Settings;

    public string? ConfigurationMessage => sessions.Settings.IsConfigured
        ? null
        : "Supabase configuration is missing. Set SUPABASE_URL and SUPABASE_ANON_KEY, or add appsettings.local.json beside BrileZa.";

    [RelayCommand]
    private Task SignInAsync() => RunWithCredentialsAsync(async () =>
    {
        // The email is trimmed but the password is sent as typed; a successful sign-in clears any
        // earlier message.
        await sessions.SignInAsync(Email.Trim(), Password);
        StatusMessage = null;
    });

    [RelayCommand]
    private Task CreateAccountAsync() => RunWithCredentialsAsync(async () =>
    {
        var result = await sessions.SignUpAsync(Email.Trim(), Password);
        // The message is shown only when the server wants the address confirmed; otherwise it is
        // cleared.
        StatusMessage = result.RequiresEmailVerification
            ? $"Check {result.Email} for a confirmation link, then sign in."
            : null;
    });

    [RelayCommand]
    private Task ContinueWithGoogleAsync() => RunAsync(() => sessions.SignInWithGoogleAsync());

    private Task RunWithCredentialsAsync(Func<Task> action)
    {
        // A whitespace-only email counts as missing, while a password made only of spaces is
        // accepted.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            StatusMessage = "Enter your email and password.";
            return Task.CompletedTask;
        }

        return RunAsync(action);
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Checked before every action, so an unconfigured build shows the configuration message
        // instead of a network error.
        if (ConfigurationMessage is not null)
        {
            StatusMessage = ConfigurationMessage;
            return;
        }

        try
        {
            await action();
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }
}
