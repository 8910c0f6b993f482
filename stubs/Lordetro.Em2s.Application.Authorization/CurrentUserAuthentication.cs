// Stand-in for the platform's sign-in. Sign-in is not rebuilt: a request is signed in as the current user
// (CurrentUser, <DataDirectory>/user.json) when that user has a name; otherwise it is anonymous, and an
// [Authorize] endpoint answers 401.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lordetro.Em2s.Application.Authorization
{
    public class CurrentUserAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "CurrentUser";

        private readonly CurrentUser currentUser;

        public CurrentUserAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, CurrentUser currentUser)
            : base(options, logger, encoder)
        {
            this.currentUser = currentUser;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var name = currentUser.GetUser().UserName;
            if (string.IsNullOrEmpty(name))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, SchemeName));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
        }
    }
}
