/*
 * Abstracts showing an error to the user with a title and message.
 */
namespace StrahlenklinikClient.Services;

public interface IMessageService
{
    void ShowError(string title, string message);
}
