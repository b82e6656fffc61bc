using System.Windows;
using System.Windows.Controls;
using BrileZa.Windows.App.ViewModels;

namespace BrileZa.Windows.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is handed to the view model here.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox { DataContext: SignInViewModel signIn } passwordBox)
        {
            signIn.Password = passwordBox.Password;
        }
    }
}
