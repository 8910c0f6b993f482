/*
 * Lists a quantity's storage unit, then its configured display unit, dropping nulls and listing a
 * unit once when both compare equal.
 */
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi.UnitsOfMeasure
{
    /// <summary>
    /// Gives the storage unit of a quantity and its display unit, once each.
    /// </summary>
    public class UnitsManager : IUnitsManager
    {
        public IEnumerable<ClientUnit> GetQuantityClientUnits(Quantity quantity)
        {
            var displayUnit = quantity.DisplayConfiguration?.DisplayUnit;

            // No display configuration leaves displayUnit null, so only the storage unit returns,
            // unflagged; if both units are equal, the single entry is flagged.
            return new[] { quantity.Unit, displayUnit }
                .Where(unit => unit != null)
                .Distinct()
                .Select(unit => new ClientUnit
                {
                    Id = unit.Id,
                    Name = unit.Name,
                    Symbol = unit.Symbol,
                    IsDisplayUnit = unit == displayUnit
                })
                .ToList();
        }
    }
}
