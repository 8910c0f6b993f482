// Stand-in for the platform's model execution texts.
namespace FendaVia.Influx.Execution.ModelsExecution
{
    public static class ModelsExecutionResources
    {
        public static string Error => "Error";
    }
}
