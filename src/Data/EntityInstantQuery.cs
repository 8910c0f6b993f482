/*
 * Turns each criteria of an instant query into entities the caller may view, collects them with
 * their query depth in a serializer context, and serializes them at the query's time context.
 * ExecuteAsync drives the flow. The private helpers look entities up in the store and filter them
 * through the ViewData permission check. Caching is switched on only for the final serialization
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Influx.AspNetCore.Rest;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.Authorization;

namespace FendaVia.Influx.WebApi.Data;

[DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
public class EntityInstantQuery
{
    public EntityInstantQuery() { }

    [DataMember]
    public TimeContext TimeContext { get; set; }
    
    [DataMember]
    public EntityInstantQueryCriteria[] Criterias { get; set; }

    /// <summary>
    /// With no authorization checker, the store is never read and the result is one "{}" per
    /// criteria. Otherwise each criteria adds its entities to a shared context, and the context
    /// produces the returned strings.
    /// </summary>
    public async Task<string[]> ExecuteAsync(IExecutionEntityStore store, IAuthorizationChecker authorizationChecker)
    {
        if (authorizationChecker == null)
        {
            return Criterias
                .Select(_ => "{}")
                .ToArray();
        }
        
        // One context gathers the entities of all criteria, so they are serialized together in a
        // single pass at the end.
        var context = new EntitySerializerContext();
        foreach (var criteria in Criterias)
        {
            // EntityId wins over ParentId when both are set. A criteria with both null or empty
            // adds nothing.
            if (criteria.EntityId is not null && criteria.EntityId.Value != Guid.Empty)
            {
                var entity = await GetEntityFromEntityIdAsync(store, authorizationChecker, criteria.EntityId.Value)
                    .ConfigureAwait(false);
                // A missing or hidden entity drops only this criteria; the loop goes on with the
                // rest.
                if (entity is null)
                {
                    continue;
                }

                context.AddEntities(criteria.QueryDepth, entity);
            }
            else if (criteria.ParentId is not null && criteria.ParentId.Value != Guid.Empty)
            {
                // An invisible or missing parent still returns its visible children; with none
                // the criteria adds nothing.
                var entities = await GetEntitiesFromParentIdAsync(store, authorizationChecker, criteria.ParentId.Value)
                    .ConfigureAwait(false);
                if (entities.Length > 0)
                {
                    context.AddEntities(criteria.QueryDepth, entities);
                }
            }
        }

        // The cache scope is disposed as soon as serialization finishes, so only the lookups made
        // during serialization share it.
        using (InfluxAsyncCacheOptions.EnableCache())
        {
            return await context.SerializeAsync(store, TimeContext).ConfigureAwait(false);
        }
    }

    private static readonly System.Diagnostics.TraceSource TraceSource = Consts.CreateTraceSource();

    /// <summary>
    /// Returns null in two cases: the id is not in the store, which is traced as an error, or the
    /// caller lacks view permission, which is not traced.
    /// </summary>
    private async Task<EntityBase> GetEntityFromEntityIdAsync(
        IExecutionEntityStore store,
        IAuthorizationChecker authorizationChecker,
        Guid entityId)
    {
        var entity = store.GetEntityIfExists(entityId);
        if (entity is null)
        {
            TraceSource.TraceError($"The entity with id {entityId} has not been found");
            return await Task.FromResult((EntityBase) null);
        }

        if (await HasViewPermissionAsync(authorizationChecker, entityId).ConfigureAwait(false))
        {
            return entity;
        }

        return await Task.FromResult((EntityBase) null);
    }

    /// <summary>
    /// A visible parent returns all its children unfiltered. A hidden parent has each child checked
    /// one by one. Example: a hidden parent with three children, one of them viewable, gives an
    /// array of one. A missing parent gives an empty array and a traced error.
    /// </summary>
    private async Task<EntityBase[]> GetEntitiesFromParentIdAsync(
        IExecutionEntityStore store,
        IAuthorizationChecker authorizationChecker,
        Guid parentId)
    {
        var parent = store.GetEntityIfExists(parentId);
        if (parent is null)
        {
            TraceSource.TraceError($"The entity with id {parentId} has not been found");
            return await Task.FromResult(Array.Empty<EntityBase>());
        }

        // The parent's permission is checked before children are fetched, because it decides
        // whether the children need filtering at all.
        var parentIsVisible = await HasViewPermissionAsync(authorizationChecker, parent.Id).ConfigureAwait(false);
        var children = store.GetChildren<EntityBase>(parent);
        if (!parentIsVisible)
        {
            var filteredChildren = new List<EntityBase>();
            foreach (var child in children)
            {
                if (await HasViewPermissionAsync(authorizationChecker, child.Id).ConfigureAwait(false))
                {
                    filteredChildren.Add(child);
                }
            }
            children = filteredChildren;
        }

        return await Task.FromResult(children.ToArray());
    }

    /// <summary>
    /// Checks ViewData on the hierarchy node for the id. The null-forgiving operator relies on
    /// ExecuteAsync having already returned when the checker is null.
    /// </summary>
    private Task<bool> HasViewPermissionAsync(IAuthorizationChecker authorizationChecker, Guid entityId)
    {
        return authorizationChecker!.IsGrantedAsync(
            PlatformHierarchicalPermissions.ViewData,
            new SecurableHierarchyNode(entityId));
    }
}
