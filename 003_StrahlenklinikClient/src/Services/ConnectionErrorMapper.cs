using System.Net.Http;
using System.Net.Sockets;

namespace StrahlenklinikClient.Services;

/// <summary>Turns "backend not reachable" failures into a German message for the user.</summary>
public static class ConnectionErrorMapper
{
    /// <summary>
    /// A message when the backend cannot be reached (connection refused, unknown host, time-out);
    /// null for any other failure, which the caller reports itself.
    /// </summary>
    public static string? MapToUserMessage(Exception exception)
    {
        for (var current = (Exception?)exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }:
                case HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }:
                    return "Der Analyse-Server wurde nicht gefunden. Bitte die Serveradresse (appsettings.json) und die Netzwerkverbindung prüfen.";
                case SocketException { SocketErrorCode: SocketError.TimedOut }:
                case TimeoutException:
                case TaskCanceledException when current.InnerException is TimeoutException:
                    return "Der Analyse-Server antwortet nicht (Zeitüberschreitung). Bitte später erneut versuchen.";
                case SocketException { SocketErrorCode: SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.NetworkUnreachable }:
                case HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError }:
                    return "Der Analyse-Server ist nicht erreichbar. Bitte prüfen, ob der Dienst läuft, und erneut versuchen.";
            }
        }
        return null;
    }
}
