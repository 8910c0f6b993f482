/*
 * Declares an internal static class for user management that has no members.
 */
using Microsoft.AspNetCore.Http;
using FendaVia.Influx.Users;
using FendaVia.Influx.WebApi;
using FendaVia.Influx.WebApi.Configuration.UserManagement;

namespace FendaVia.Influx.WebApi.Configuration.UserManagement
{
    internal static class UserManagementServiceHelper
    {
    }
}
