/*
 * Adapts TopdeskApi to the EndpointConnectorBase contract by forwarding every override to one API
 * instance. That instance is created in the constructor, so building a connector already performs
 * the operator login. Endpoints are passed out as plain objects and cast back to TopdeskEndpoint
 * on initialization. API log events are relayed through the connector's own log with a prefix.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BravaLor.Datasources.Topdesk.RUS2015.API
{
    class TopdeskEndpointConnector : EndpointConnectorBase
    {
        private TopdeskApi api;
        private TopdeskApiSettings settings;

        public TopdeskEndpointConnector(TopdeskApiSettings Settings)
        {
            settings = Settings;
            api = new TopdeskApi(Settings);
            // Subscribed after construction, so the debug message logged during the login inside
            // the TopdeskApi constructor is not forwarded.
            api.OnLog += Api_OnLog;
        }

        //Forward log events of the API as connector log events
        private void Api_OnLog(object sender, BravaLor.Datasources.RUS2015.Events.DatasourceLogEventArgs e)
        {
            base.fireLog(e.Level, $"TopdeskApi: {e.Message}");
        }

        public override IEnumerable<object> Endpoints()
        {
            List<object> result = new List<object>();
            foreach (var endpoint in api.Endpoints())
            {
                result.Add(endpoint);
            }
            return result;
        }

        public override void InitializeEndpoint(object Endpoint)
        {
            // A non-TopdeskEndpoint argument becomes null here, and the next read then throws
            // "Endpoint not set".
            api.SetEndpoint(Endpoint as TopdeskEndpoint);
        }

        public override bool IsFinishedReadingEndpoint()
        {
            return api.IsFinishedReadingEndpoint();
        }

        public override IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion)
        {
            return api.ReadNextObjectsFromEndpoint(Portion);
        }
    }
}
