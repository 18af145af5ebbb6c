/*
 * Datasource settings consist of exactly the Url, UserName and Password inherited from the API
 * settings, read from JSON.
 */
using BravaLor.Datasources.Topdesk.RUS2015.API;

namespace BravaLor.Datasources.Topdesk.RUS2015
{
    class TopdeskSimpleSettings : TopdeskApiSettings
    {
    }
}
