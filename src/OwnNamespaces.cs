// Namespaces of the module that files import but that hold no type; declaring them is enough
// for those using lines. The LongTermForecast declaration also declares Data.Model.
namespace FendaVia.Influx.WebApi.AppConfiguration { }
namespace FendaVia.Influx.WebApi.Data.Model.LongTermForecast { }
namespace FendaVia.Influx.WebApi.EventsManager { }
namespace FendaVia.Influx.WebApi.Messages { }
namespace FendaVia.Influx.WebApi.Shared.Helper { }
namespace FendaVia.Influx.WebApi.Utils { }
namespace FendaVia.Influx.WebApi.ViewLogging { }
