// Plain stand-in for CmlLib's Microsoft sign-in package and XboxAuthNet: no Microsoft sign-in service is
// reachable, so both authenticate calls fail with a MicrosoftOAuthException saying so. Offline play is unaffected.
using CmlLib.Core.Auth;
using XboxAuthNet.OAuth;

namespace CmlLib.Core.Auth.Microsoft
{
    public class JELoginHandlerBuilder
    {
        public JELoginHandlerBuilder WithAccountManager(string accountFilePath) => this;
        public JELoginHandler Build() => new();
    }

    public class JELoginHandler
    {
        private static Task<MSession> Unreachable() => Task.FromException<MSession>(new MicrosoftOAuthException(
            "service_unreachable", "No Microsoft sign-in service is reachable from this build; use offline play."));

        public Task<MSession> AuthenticateInteractively() => Unreachable();
        public Task<MSession> AuthenticateSilently() => Unreachable();
        public Task Signout() => Task.CompletedTask;
    }

    public class JEAuthException(string errorType, string errorMessage) : Exception(errorMessage)
    {
        public string ErrorType { get; } = errorType;
        public string ErrorMessage { get; } = errorMessage;
    }
}

namespace XboxAuthNet.OAuth
{
    public class MicrosoftOAuthException(string error, string errorDescription) : Exception(errorDescription)
    {
        public string Error { get; } = error;
        public string ErrorDescription { get; } = errorDescription;
    }
}
