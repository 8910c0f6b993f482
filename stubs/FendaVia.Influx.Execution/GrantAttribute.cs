// Stand-in for the platform's permission filter: a controller or action that carries it answers 403 unless the
// current user has the named permission (or is an administrator), as the authorization checker reports it.
using Lordetro.Em2s.Application.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Influx.Execution
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class GrantAttribute : Attribute, IAsyncAuthorizationFilter
    {
        private readonly Permission permission;

        public GrantAttribute(string permission)
        {
            if (string.IsNullOrWhiteSpace(permission))
            {
                throw new ArgumentException("A permission name is required.", nameof(permission));
            }

            this.permission = new Permission(permission);
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var checker = context.HttpContext.RequestServices.GetService<IAuthorizationChecker>();
            var granted = checker != null
                && (await checker.HasProfilePermission(permission).ConfigureAwait(false) || await checker.IsCurrentUserAdmin().ConfigureAwait(false));
            if (!granted)
            {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}
