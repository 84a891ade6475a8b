// Zastępnik logowania Microsoft (CmlLib.Core.Auth.Microsoft): rejestr pakietów go nie udostępnia, a usługa logowania Microsoft nie jest tu odtworzona.
// Nie loguje nikogo: nie ma zapisanej sesji, a logowanie interaktywne zawsze kończy się błędem.
using System;
using System.Threading.Tasks;

namespace CmlLib.Core.Auth.Microsoft;

public static class JELoginHandlerBuilder
{
    public static JELoginHandler BuildDefault() => new();
}

public class JELoginHandler
{
    public Task<MSession?> AuthenticateSilently() => Task.FromResult<MSession?>(null);

    public Task<MSession> AuthenticateInteractively() =>
        Task.FromException<MSession>(new InvalidOperationException("Logowanie Microsoft nie jest dostępne w tej wersji launchera."));

    public Task Signout() => Task.CompletedTask;
}
