// Stand-in for the RUS2015 host SDK (BravaLor.Datasources.RUS2015): the datasource and endpoint connector bases, written from the plug-in's calls.
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015
{
    public enum DatasourceFieldType
    {
        String,
        Phone,
        URL
    }

    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }

    public abstract class SimpleEndpointConnectorDatasourceBase : LogBase
    {
        private EndpointConnectorBase connector;

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        // Reads every endpoint of the connector to its end, a portion at a time
        public IEnumerable<object> ReadRecords(int Portion)
        {
            List<object> records = new List<object>();
            foreach (var endpoint in connector.Endpoints())
            {
                connector.InitializeEndpoint(endpoint);
                while (!connector.IsFinishedReadingEndpoint())
                {
                    records.AddRange(ProcessEndpointData(connector.ReadNextDataFromEndpoint(Portion), endpoint));
                }
            }
            return records;
        }

        protected void InitializeConnector(EndpointConnectorBase Connector)
        {
            connector = Connector;
            connector.OnLog += (sender, e) => fireLog(e.Level, e.Message);
        }

        protected void fireProgressInfo(string Name, int Count)
        {
            fireLog(DatasourceLogLevel.INFO, $"{Name}: {Count} records read");
        }

        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint);
    }
}

namespace BravaLor.Datasources.RUS2015.Interface
{
    public abstract class EndpointConnectorBase : LogBase
    {
        public abstract IEnumerable<object> Endpoints();
        public abstract void InitializeEndpoint(object Endpoint);
        public abstract bool IsFinishedReadingEndpoint();
        public abstract IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion);
    }
}
