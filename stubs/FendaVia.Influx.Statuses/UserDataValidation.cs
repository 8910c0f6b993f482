// Stand-in for the platform's user data validation rules: the rules users add to invalidate data of a series
// are kept in memory by id.
using FendaVia.Influx.Client;

namespace FendaVia.Influx.Statuses
{
    public interface IUserDataValidationManager
    {
        void AddOrUpdateScalarUserInvalidation(ClientUserDataValidationRule rule);

        void RemoveScalarUserInvalidation(Guid[] ids);

        ClientUserDataValidationRule[] GetRules();
    }

    // Keep one instance for the whole host (singleton) so the rules live as long as the host.
    public class InMemoryUserDataValidationManager : IUserDataValidationManager
    {
        private readonly List<ClientUserDataValidationRule> rules = new List<ClientUserDataValidationRule>();

        public InMemoryUserDataValidationManager()
        {
        }

        // A rule with the id of a stored one replaces it; a rule without id gets a new one.
        public void AddOrUpdateScalarUserInvalidation(ClientUserDataValidationRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            lock (rules)
            {
                if (rule.Id == Guid.Empty)
                {
                    rule.Id = Guid.NewGuid();
                }

                var index = rules.FindIndex(r => r.Id == rule.Id);
                if (index >= 0)
                {
                    rules[index] = rule;
                }
                else
                {
                    rules.Add(rule);
                }
            }
        }

        public void RemoveScalarUserInvalidation(Guid[] ids)
        {
            var removed = new HashSet<Guid>(ids ?? Array.Empty<Guid>());
            lock (rules)
            {
                rules.RemoveAll(r => removed.Contains(r.Id));
            }
        }

        public ClientUserDataValidationRule[] GetRules()
        {
            lock (rules)
            {
                return rules.ToArray();
            }
        }
    }
}
