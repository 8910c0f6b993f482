/*
 * Turns a synoptic content request into a model: name and description form the content, and each
 * request hierarchy becomes a parent with the same Id, Name and FullName.
 */
using System.Linq;
using FendaVia.Influx.DataServices;

namespace FendaVia.Influx.WebApi
{
    public static class SynopticContentRequestHelpers
    {
        public static SynopticModel ToModel(this SynopticContentRequest synopticContentRequest)
        {
            return new SynopticModel
            {
                Content = new SynopticContent()
                {
                    Name = synopticContentRequest.Name,
                    Description = synopticContentRequest.Description
                },
                Parents = synopticContentRequest.Hierarchies?.Select(h => new SynopticHierarchy()
                {
                    Id = h.Id,
                    Name = h.Name,
                    FullName = h.FullName
                })
            };
        }
    }
}
