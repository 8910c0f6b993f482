// Stand-in for platform namespaces that src/ imports but takes no type from. A namespace exists for a referencing
// project only through a type declared in it, so each gets one empty internal class (internal is enough for a
// using directive to resolve, and keeps the placeholder out of src/'s name lookup). A parent namespace exists
// through its children's placeholders.

namespace FendaVia.Em2s.Application.Authorization
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.Core
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.Internals.Settings
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.LocalizableEntities
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.Logging
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.MeasurementUnits
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.Security
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.TimeSeries.ConversionSeries
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Em2s.Utils
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Entities.Naming
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Entities.Quality
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.EventStatistics
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Execution.TimeSeries
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Hierarchies.ViewService
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Metrology.Models
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Modeling.Catchment
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Modeling.Processes
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Services
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Settings
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Spatial.Geometry
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Tags.Serialization
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Tasks
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.TimeSeries.MapLayers
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Topology
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Utils.Authentication
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace FendaVia.Influx.Web
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Hierarchy
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Influx.AspNetCore.Common
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Influx.AspNetCore.Localization
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Influx.AspNetCore.Rest
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Influx.AspNetCore.UnitSupport
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Lordetro.Application.Web.Api.Exceptions
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Lordetro.Em2s.Application.AuthorizationModel
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Lordetro.Em2s.Application.Configurator
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Lordetro.Em2s.Application.Web.Authorization
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Lordetro.Em2s.Application.Web.Clients.Models
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Lordetro.Em2s.Application.Web.UserSessions
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Lordetro.Em2s.Hierarchy
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Rallavik.Lordetro.Eau
{
    internal static class NamespacePlaceholder
    {
    }
}
