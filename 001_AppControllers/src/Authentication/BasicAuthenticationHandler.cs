/*
 * Turns an HTTP Basic Authorization header into a claims principal. The header's parameter is
 * base64-decoded as UTF-8, split into name and password, and checked by IUserService. A request
 * without a Basic header gets NoResult and stays anonymous. A header that is Basic but malformed,
 * or that carries wrong credentials, fails authentication. When authorization challenges, the
 * WWW-Authenticate header asks the client for Basic credentials.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Core.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Authentication {
    /// <summary>
    /// HTTP Basic for every [Authorize] endpoint, checked by IUserService; a blocked user is
    /// refused. The claims carry the user's name and role.
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions> {
        /// <summary>
        /// Program registers the handler under this name, and the header's scheme is compared with
        /// it ignoring case.
        /// </summary>
        public const string SchemeName = "Basic";

        private readonly IUserService _userService;

        public BasicAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            IUserService userService
        ) : base(options, logger, encoder) {
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync() {
            // A missing, unparsable or non-Basic header, or one with no parameter, is not an
            // error: NoResult lets anonymous endpoints run and makes [Authorize] ones challenge.
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
                || !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase)
                || header.Parameter == null)
                return Task.FromResult(AuthenticateResult.NoResult());

            string credentials;
            try {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
            } catch (FormatException) {
                return Task.FromResult(AuthenticateResult.Fail("Invalid Authorization header"));
            }

            // Only the first colon splits, so a password may contain colons: "ann:a:b" gives the
            // name "ann" and the password "a:b".
            var separator = credentials.IndexOf(':');
            if (separator < 0)
                return Task.FromResult(AuthenticateResult.Fail("Invalid Authorization header"));

            var user = _userService.Authenticate(credentials.Substring(0, separator), credentials.Substring(separator + 1));
            if (user == null)
                return Task.FromResult(AuthenticateResult.Fail("Invalid user name or password"));
            // This is checked after the password, so the blocked message is only returned for
            // correct credentials.
            if (user.IsBlocked)
                return Task.FromResult(AuthenticateResult.Fail("User is blocked"));

            // The role claim is the enum name, which SecurityChecker.IsAdmin matches. Passing
            // Scheme.Name as the authentication type makes the identity count as authenticated.
            var identity = new ClaimsIdentity(new[] {
                new Claim(ClaimTypes.NameIdentifier, user.UserID.ToString()),
                new Claim(ClaimTypes.Name, user.UserName),
                new Claim(ClaimTypes.Role, user.Role.ToString())
            }, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties) {
            // The header is set before the base call, which answers 401.
            Response.Headers.WWWAuthenticate = "Basic realm=\"web server\", charset=\"UTF-8\"";
            return base.HandleChallengeAsync(properties);
        }
    }
}
