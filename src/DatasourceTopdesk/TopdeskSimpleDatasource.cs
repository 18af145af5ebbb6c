/*
 * Implements a Topdesk datasource that turns person records into phone-number records.
 * DatasourceInitialize deserializes and checks the JSON settings, builds the endpoint connector
 * (which logs in), and returns the settings serialized again. Each batch of raw person JSON yields
 * up to three records per person, one each for the phone, mobile and fax fields; entries without a
 * number are dropped. Every record carries an identifier, display name, label, type and a popup
 * URL into the TOPdesk web interface. Progress is reported as a running total of raw records
 * across batches.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.Topdesk.RUS2015.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace BravaLor.Datasources.Topdesk.RUS2015
{
    class TopdeskSimpleDatasource : SimpleEndpointConnectorDatasourceBase
    {
        private TopdeskSimpleSettings settings;
        /// <summary>
        /// Running count of raw endpoint records processed, not of phone records produced.
        /// </summary>
        private int progress = 0;


        private IEnumerable<object> processEndpointResult(IEnumerable<JToken> records, object Endpoint)
        {
            var endpoint = Endpoint as TopdeskEndpoint;

            // Counted before conversion, so a person without any number still adds to progress.
            progress += records.Count();
            fireProgressInfo(endpoint.Name, progress);
            try
            {
                List<object> result = new List<object>();
                foreach (var record in records)
                {
                    // Only the "Persons" endpoint produces output; any other endpoint name yields
                    // an empty list.
                    switch (endpoint.Name)
                    {
                        case "Persons":
                            // Example: a person with phoneNumber and mobileNumber set but no fax
                            // key gives two records, labelled "phoneNumber" and "mobileNumber".
                            var phone = new TopdeskPersonSimplePhoneRecord(record, "phoneNumber", settings.Url);
                            if (isValid(phone))
                            {
                                result.Add(phone);
                            }

                            var mobile = new TopdeskPersonSimplePhoneRecord(record, "mobileNumber", settings. Url);
                            if (isValid(mobile))
                            {
                                result.Add(mobile);
                            }

                            var fax = new TopdeskPersonSimplePhoneRecord(record, "fax", settings.Url);
                            if (isValid(fax))
                            {
                                result.Add(fax);
                            }
                            break;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Wraps the inner exception, so failures in building records keep their original
                // cause.
                throw new InvalidOperationException($"Exception while processing endpoint data, message=\"{ex.Message}\"",ex);
            }
        }

        /// <summary>
        /// Rejects records whose phone key was absent or whose value converted to an empty string.
        /// </summary>
        private static bool isValid(TopdeskSimplePhoneRecord record)
        {
            return !String.IsNullOrEmpty(record.PhoneNumber);
        }

        /// <summary>
        /// Field identifiers match the property names of TopdeskSimplePhoneRecord.
        /// </summary>
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            List<DatasourceField> fields = new List<DatasourceField>();
            fields.Add(new DatasourceField { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = DatasourceFieldType.String });
            fields.Add(new DatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = DatasourceFieldType.String });
            fields.Add(new DatasourceField { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = DatasourceFieldType.Phone });
            fields.Add(new DatasourceField { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = DatasourceFieldType.String });
            fields.Add(new DatasourceField { Identifier = "Type", FieldLabel = "Type", FieldType = DatasourceFieldType.String });
            fields.Add(new DatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = DatasourceFieldType.URL });

            return fields;
        }

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            return null;
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            // Load the Datasource settings
            settings = JsonConvert.DeserializeObject<TopdeskSimpleSettings>(JsonDatasourceSettings);
            // Checks mirror the ones in the TopdeskApi constructor but give more helpful messages,
            // and they run before any network call.
            if (settings == null)
            {
                throw new ArgumentNullException("TopdeskSimpleSettings");
            }
            if (String.IsNullOrEmpty(settings.Url))
            {
                throw new ArgumentException("Please provide your Topdesk URL, example: \"http://localhost/\" or \"http://yourdomain.topdesk.net\"");
            }
            if (String.IsNullOrEmpty(settings.UserName))
            {
                throw new ArgumentException("Missing UserName");
            }
            if (String.IsNullOrEmpty(settings.Password))
            {
                throw new ArgumentException("Missing Password");
            }

            // Initialize the Endpoint connector
            InitializeConnector(new TopdeskEndpointConnector(settings));

            // Returns the parsed settings re-serialized, including all three properties.
            return JsonConvert.SerializeObject(settings);
        }

        protected override IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint)
        {
            return processEndpointResult(Data, Endpoint);
        }
        
        /// <summary>
        /// Phone record built from one person JSON object. Type is always "Person", and the popup
        /// URL opens the person module.
        /// </summary>
        public class TopdeskPersonSimplePhoneRecord : TopdeskSimplePhoneRecord
        {
            public TopdeskPersonSimplePhoneRecord(JToken Person, string PhoneKey, string BaseUrl) : base(Person, PhoneKey)
            {
                // Without an "id", both Identifier and PopUpUri stay null.
                var id = Person["id"];
                if (id != null)
                {
                    base.Identifier = id.ToString();
                    setPopupUri(BaseUrl, "person", Identifier);
                }

                // The display name is taken from "dynamicName" when that key is present.
                var name = Person["dynamicName"];
                if (name != null)
                {
                    base.DisplayName = name.ToString();
                }
                base.Type = "Person";
            }
        }

        public class TopdeskSimplePhoneRecord 
        {
            public TopdeskSimplePhoneRecord(JToken Entity, string PhoneKey)
            {
                PhoneLabel = PhoneKey;
                // A missing key leaves PhoneNumber null, and the datasource then drops the record.
                var number = Entity[PhoneKey];
                if (number != null)
                {
                    PhoneNumber = number.ToString();
                }
            }

            protected void setPopupUri(string BaseUrl, string Module, string Id)
            {
                UriBuilder uri = new UriBuilder(BaseUrl);
                uri.Path += Path.Combine("tas/secure/contained/", Module);
                var query = HttpUtility.ParseQueryString(uri.Query);
                query["unid"] = convertToUnId(Id);
                uri.Query = query.ToString();
                PopUpUri = uri.Uri.ToString();
            }

            /// <summary>
            /// The unid form is the id with all hyphens removed.
            /// </summary>
            private string convertToUnId(string id)
            {
                return id.Replace("-", "");
            }

            public string Identifier { get; set; }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PopUpUri { get; set; }
        }
    }
}
