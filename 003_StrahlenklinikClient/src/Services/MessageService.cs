using System.Windows;

namespace StrahlenklinikClient.Services;

/// <summary>Shows errors in a message box with the error icon.</summary>
public sealed class MessageService : IMessageService
{
    public void ShowError(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
