/*
 * Pairs a display name with the relative path appended to /tas/api/.
 */
namespace BravaLor.Datasources.Topdesk.RUS2015.API
{
    public class TopdeskEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }
}
