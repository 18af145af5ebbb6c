/*
 * Connection settings that TopdeskApi requires, each one non-empty.
 */
namespace BravaLor.Datasources.Topdesk.RUS2015.API
{
    public class TopdeskApiSettings
    {
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
