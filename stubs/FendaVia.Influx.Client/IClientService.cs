// Stand-in for the platform's client service contract: main menu, view contents, entity panels and tooltips.
namespace FendaVia.Influx.Client
{
    public interface IClientService
    {
        EntityDetails GetEntityDetails(ClientCompositionContext clientCompositionContext);

        string GetViewContent(Guid id);

        MainMenuItem[] GetMenuItems(bool inherit);

        IEnumerable<TooltipData> GetClientTooltip(ClientCompositionContext context);

        IEnumerable<TooltipData> GetClientLabels(ClientCompositionContext context);

        void SaveView(MainMenuItem item, string viewContent);

        void SaveMenuItem(MainMenuItem item);

        void DeleteMenuItem(MainMenuItem item);

        void MoveMenuItem(MainMenuItem item, Guid? parentId, Guid? previousId);
    }
}
