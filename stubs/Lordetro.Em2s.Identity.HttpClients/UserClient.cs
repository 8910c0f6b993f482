// Stand-in for the platform's identity user client: sign-in is not rebuilt, so the current user is
// the one of the data directory's user settings (CurrentUser); no user name means no user.
using Lordetro.Em2s.Application.Authorization;

namespace Lordetro.Em2s.Identity.HttpClients
{
    public class UserInfo
    {
        internal UserInfo(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }

    public interface IUserClient
    {
        Task<Lordetro.Em2s.Identity.HttpClients.UserInfo> GetCurrentUserAsync(CancellationToken ct);
    }

    public class UserClient : IUserClient
    {
        private readonly CurrentUser currentUser;

        public UserClient(CurrentUser currentUser)
        {
            this.currentUser = currentUser;
        }

        public Task<UserInfo> GetCurrentUserAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var user = currentUser.GetUser();
            return Task.FromResult(string.IsNullOrEmpty(user.UserName) ? null : new UserInfo(user.UserName));
        }
    }
}
