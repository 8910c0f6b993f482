// Stand-in for the platform's process-wide configuration section (global entity settings).
namespace FendaVia.Em2s
{
    public class Em2sSection
    {
        private Em2sSection()
        {
        }

        public static Em2sSection Current { get; } = new Em2sSection();

        public GlobalEntitiesSettings GlobalEntitiesSettings { get; } = new GlobalEntitiesSettings();
    }

    public class GlobalEntitiesSettings
    {
        public bool SerializeEmbeddedEntities { get; set; }
    }
}
