using System.Collections.Generic;

namespace FendaVia.Influx.WebApi.DataEdit
{
    /// <summary>
    /// One item of a form group with the parameters (series) it edits.
    /// </summary>
    public class FormItemResponse
    {
        public FormItemResponse(DataEditFormItem item, string groupName)
        {
            GroupName = groupName;
            TypeName = item.GetTypeName();
        }

        public string GroupName { get; set; }

        public string? TypeName { get; set; }

        public IReadOnlyList<FormParameterResponse> Parameters { get; set; }

        public bool CanManage { get; set; }

        public bool IsValueConditionFullfilled { get; set; }
    }
}
