// Stand-in for the platform's user services. Sign-in is not rebuilt: the current user is the one of the data
// directory's user settings (Lordetro...Authorization.CurrentUser). Preferences are kept in memory per user name;
// the entities file may seed them, e.g. {"$type":"FendaVia.Influx.Users.UserPreferences, Platform.Stubs",
// "UserName":"alice","Units":[{"Id":"<quantity id>"}]} (no "UserName": the preferences of every user).
using FendaVia.Em2s;
using FendaVia.Influx.Utils;
using Lordetro.Em2s.Application.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Influx.Users
{
    public class ClientUnitConfiguration
    {
        public Guid Id { get; set; }
    }

    public class InfluxUser
    {
        [JsonProperty]
        public string UserName { get; private set; }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string Email { get; private set; }

        [JsonProperty]
        public IEnumerable<InfluxUserClaim> Claims { get; private set; } = Array.Empty<InfluxUserClaim>();
    }

    public class InfluxUserClaim
    {
        [JsonProperty]
        public string Type { get; private set; }

        [JsonProperty]
        public string Value { get; private set; }

        [JsonProperty]
        public Guid? EntityId { get; private set; }
    }

    public interface IUserManagementService
    {
        Task<User> GetCurrentUserAsync();
    }

    // The current user; a user with an empty UserName when the settings name none.
    public class UserManagementService : IUserManagementService
    {
        private readonly CurrentUser currentUser;

        public UserManagementService(CurrentUser currentUser)
        {
            this.currentUser = currentUser;
        }

        public Task<User> GetCurrentUserAsync()
        {
            return Task.FromResult(currentUser.GetUser());
        }
    }

    public interface IUserNameProvider
    {
        void SetUserName(string userName);
    }

    // Takes the user name given for background work started on that user's behalf; nothing here reads it back.
    public class UserNameProvider : IUserNameProvider
    {
        public UserNameProvider()
        {
        }

        public void SetUserName(string userName)
        {
        }
    }

    public interface IUserPreferences
    {
        ClientUnitConfiguration[] Units { get; }
    }

    public class UserPreferences : IUserPreferences
    {
        public ClientUnitConfiguration[] Units { get; set; } = Array.Empty<ClientUnitConfiguration>();
    }

    public interface IUserPreferencesManager
    {
        Task<IUserPreferences> GetCurrentUserPreferencesAsync();
    }

    // Keep one instance for the whole host (singleton) so the preferences live as long as the host.
    public class InMemoryUserPreferencesManager : IUserPreferencesManager
    {
        private readonly CurrentUser currentUser;
        private readonly Dictionary<string, UserPreferences> preferences = new Dictionary<string, UserPreferences>(StringComparer.OrdinalIgnoreCase);
        private readonly ClientUnitConfiguration[] defaultUnits;

        public InMemoryUserPreferencesManager(CurrentUser currentUser)
        {
            this.currentUser = currentUser;
            defaultUnits = Array.Empty<ClientUnitConfiguration>();

            foreach (var (_, json) in DataFileRecords.Read<UserPreferences>())
            {
                var units = (json["Units"] as JArray)?.ToObject<ClientUnitConfiguration[]>() ?? Array.Empty<ClientUnitConfiguration>();
                var name = (string)json["UserName"];
                if (string.IsNullOrEmpty(name))
                {
                    defaultUnits = units;
                }
                else
                {
                    preferences[name] = new UserPreferences { Units = units };
                }
            }
        }

        public Task<IUserPreferences> GetCurrentUserPreferencesAsync()
        {
            var name = currentUser.GetUser().UserName ?? string.Empty;
            lock (preferences)
            {
                if (!preferences.TryGetValue(name, out var userPreferences))
                {
                    userPreferences = new UserPreferences { Units = defaultUnits.Select(u => new ClientUnitConfiguration { Id = u.Id }).ToArray() };
                    preferences[name] = userPreferences;
                }

                return Task.FromResult<IUserPreferences>(userPreferences);
            }
        }
    }

    // The display format of a quantity: its id, name and the symbol of its display unit (or of its unit).
    public class QuantityFormat
    {
        private QuantityFormat(Guid quantityId, string name, string symbol)
        {
            QuantityId = quantityId;
            Name = name;
            Symbol = symbol;
        }

        public Guid QuantityId { get; }

        public string Name { get; }

        public string Symbol { get; }

        public static QuantityFormat GetQuantityFormat(Quantity quantity)
        {
            if (quantity == null)
            {
                throw new ArgumentNullException(nameof(quantity));
            }

            var symbol = quantity.DisplayConfiguration?.DisplayUnit?.Symbol ?? quantity.Unit?.Symbol;
            return new QuantityFormat(quantity.Id, quantity.Name, symbol);
        }
    }
}
