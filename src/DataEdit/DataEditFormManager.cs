/*
 * Lists the data-edit forms from the entity store that the current user may use for manual
 * time-series data entry. The permission is checked on each form's children in the hierarchy, and
 * every form that passes becomes a response holding its id, name and type-column flag.
 */
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.Hierarchies;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Security.Permissions;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.WebApi.DataEdit;

public sealed class DataEditFormManager : IDataEditFormManager
{
    private readonly IExecutionEntityStore entityStore;
    private readonly IAuthorizationChecker authorizationChecker;
    private readonly IHierarchyService hierarchyService;

    public DataEditFormManager(IExecutionEntityStore entityStore, IAuthorizationChecker authorizationChecker, IHierarchyService hierarchyService)
    {
        this.entityStore = entityStore;
        this.authorizationChecker = authorizationChecker;
        this.hierarchyService = hierarchyService;
    }

    public IReadOnlyList<FormDetailsResponse> GetAllFormsDetails()
    {
        // Permission filtering runs before projection, and ToArray materializes the permitted
        // forms before they are mapped.
        return entityStore.GetEntities<DataEditForm>()
            .Where(form => authorizationChecker.HasPermissionOnAreaChildren(hierarchyService, form.Id, PlatformHierarchicalPermissions.TimeSeriesManualDataEntry))
            .ToArray()
            .Select(dataEditForm => new FormDetailsResponse
            {
                FormId = dataEditForm.Id,
                Name = dataEditForm.Name,
                IsTypeColumnHidden = dataEditForm.IsTypeColumnHidden
            })
            .ToList();
    }
}
