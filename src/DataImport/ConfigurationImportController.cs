/*
 * Authorized HTTP endpoints under api/import that pass configuration import steps to the import
 * service. They initialize with a profile name, start an import from Base64 file content, start an
 * update of a target entity, and validate. The controller holds only the service and keeps no
 * state between calls.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities.Naming;
using FendaVia.Influx.WebApi.Data.Model;

namespace FendaVia.Influx.WebApi.DataImport
{
    [Route("api/import")]
    [Authorize]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class ConfigurationImportController : ControllerBase
    {
        readonly IConfigurationImportService importService;

        public ConfigurationImportController(IConfigurationImportService importService)
        {
            this.importService = importService;
        }
        
        [HttpGet("initialize")]
        public void Initialize(string profileName)
        {
            importService.Initialize(profileName);
        }

        [HttpPost("start")]
        public string StartImport([FromBody] FileContentObject obj)
        {
            // FileContent must be valid Base64: Convert.FromBase64String throws FormatException on
            // bad text and ArgumentNullException on null.
            byte[] content = Convert.FromBase64String(obj.FileContent);
            return importService.StartImport(content);
        }
        
        [HttpPost("update")]
        public string StartUpdate([FromBody] FileContentObject obj)
        {
            // Unlike StartImport, this accepts a null FileContent and passes null content on, so
            // an update can carry only a target id.
            byte[] content = obj.FileContent == null ? null : Convert.FromBase64String(obj.FileContent);
            return importService.StartUpdate(obj.EntityTargetId, content);
        }

        [HttpPost("validate")]
        public void ValidateImport()
        {
            importService.ValidateImport();
        }

        /// <summary>
        /// Request body shared by start and update; StartImport reads only FileContent and ignores
        /// EntityTargetId.
        /// </summary>
        [DataContract]
        public class FileContentObject
        {
            [DataMember] public Guid EntityTargetId;
            [DataMember] public string FileContent;
        }
    }
}
