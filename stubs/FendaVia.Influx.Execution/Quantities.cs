// Stand-in for the platform's standard quantity lookup: a standard quantity is the stored Quantity entity whose
// Mnemonic (else Name) is the standard quantity's name. When none is stored, a plain quantity of that name (no unit,
// values shown as stored) is used, the same instance each time.
using System.Collections.Concurrent;
using FendaVia.Em2s;

namespace FendaVia.Influx.Execution
{
    public interface IQuantityService
    {
        Quantity GetQuantity(StandardQuantities standardQuantities);
    }

    public class InMemoryQuantityService : IQuantityService
    {
        private static readonly ConcurrentDictionary<StandardQuantities, Quantity> PlainQuantities = new ConcurrentDictionary<StandardQuantities, Quantity>();
        private readonly IExecutionEntityStore store;

        public InMemoryQuantityService(IExecutionEntityStore store)
        {
            this.store = store;
        }

        public Quantity GetQuantity(StandardQuantities standardQuantities)
        {
            var name = standardQuantities.ToString();
            var quantities = store.GetEntities<Quantity>().ToList();
            return quantities.FirstOrDefault(q => string.Equals(q.Mnemonic, name, StringComparison.OrdinalIgnoreCase))
                ?? quantities.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? PlainQuantities.GetOrAdd(standardQuantities, _ => new Quantity { Name = name, Mnemonic = name });
        }
    }
}
