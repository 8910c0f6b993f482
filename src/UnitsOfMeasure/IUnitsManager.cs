using System.Collections.Generic;
using FendaVia.Em2s;

namespace FendaVia.Influx.WebApi.UnitsOfMeasure
{
    /// <summary>
    /// Lists the units a quantity can be displayed in.
    /// </summary>
    public interface IUnitsManager
    {
        IEnumerable<ClientUnit> GetQuantityClientUnits(Quantity quantity);
    }
}
