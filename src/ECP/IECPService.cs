/*
 * Declares an ECP contract: view data for one hierarchy node within a time window, and report
 * export entities across many nodes.
 */
using System;
using System.Collections.Generic;
using FendaVia.Em2s.Core;
using FendaVia.Em2s.Hierarchies;

namespace FendaVia.Influx.WebApi.ECP
{
    public interface IECPService
    {
        ECPViewConfiguration GetData(HierarchyNodeView nodeView, DateTime startTime, DateTime endTime);
        IEnumerable<IClientEcpEntity> GetExportData(EcpReportRequest request, IEnumerable<HierarchyNodeView> nodes);
    }
}
