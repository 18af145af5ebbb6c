using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.Topdesk.RUS2015;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using PhoneRecord = BravaLor.Datasources.Topdesk.RUS2015.TopdeskSimpleDatasource.TopdeskSimplePhoneRecord;

namespace DatasourceTopdesk.Tests
{
    public class TopdeskSimpleDatasourceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so server and log belong to one
        /// test; server stays null in tests that never call serve.
        /// </summary>
        private TopdeskServer.TopdeskServer server;
        private readonly List<string> log = new List<string>();

        // Starts the TOPdesk stand-in on a free loopback port with the given persons; returns its base URL
        private string serve(params JObject[] persons)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new TopdeskServer.TopdeskServer(port, "operator", "secret", new JArray(persons));
            server.Start();
            return $"http://127.0.0.1:{port}/";
        }

        private SimpleEndpointConnectorDatasourceBase datasource()
        {
            var result = new TopdeskSimpleDatasource();
            // Log lines take the form Level: Message, which the ReadRecords test filters by its
            // INFO prefix.
            result.OnLog += (sender, e) => log.Add($"{e.Level}: {e.Message}");
            return result;
        }

        private static string settings(string Url, string UserName = "operator", string Password = "secret")
        {
            return new JObject { ["Url"] = Url, ["UserName"] = UserName, ["Password"] = Password }.ToString();
        }

        private static JObject person(string Id, string Name, string Phone, string Mobile, string Fax)
        {
            return new JObject { ["id"] = Id, ["dynamicName"] = Name, ["phoneNumber"] = Phone, ["mobileNumber"] = Mobile, ["fax"] = Fax };
        }

        public void Dispose()
        {
            server?.Stop();
        }

        [Fact]
        public void Initialize_LogsInAndReturnsSettingsAsJson()
        {
            string url = serve();

            var result = JObject.Parse(datasource().Initialize(settings(url), true));

            // The URL, trailing slash included, comes back unchanged together with the
            // credentials.
            Assert.Equal(url, (string)result["Url"]);
            Assert.Equal("operator", (string)result["UserName"]);
            Assert.Equal("secret", (string)result["Password"]);
        }

        [Fact]
        public void AutoCreateFields_GivesTheSixPhoneRecordFields()
        {
            // No server runs here, so the fields need no login; Assert.Equal compares the
            // sequences in order, so the field order is checked too.
            var fields = datasource().AutoCreateFields().Select(f => (f.Identifier, f.FieldLabel, f.FieldType));

            Assert.Equal(new[]
            {
                ("Identifier", "Identifier", DatasourceFieldType.String),
                ("DisplayName", "DisplayName", DatasourceFieldType.String),
                ("PhoneNumber", "PhoneNumber", DatasourceFieldType.Phone),
                ("PhoneLabel", "PhoneLabel", DatasourceFieldType.String),
                ("Type", "Type", DatasourceFieldType.String),
                ("PopUpUri", "PopUpUri", DatasourceFieldType.URL),
            }, fields);
        }

        [Fact]
        public void ReadRecords_ReadsAllPagesAndGivesOneRecordPerNumber()
        {
            string url = serve(
                person("a1-b2", "Jansen, Anna", "020 1", "06 1", "020 2"),
                person("c3-d4", "de Vries, Bram", "", "06 2", null),
                person("e5-f6", "Bakker, Carla", null, "", ""));
            var source = datasource();
            source.Initialize(settings(url), true);

            var records = source.ReadRecords(2).Cast<PhoneRecord>().ToList();

            // Only non-empty numbers give records, in phone, mobile, fax order: the empty phone
            // and null fax of c3-d4 and all of e5-f6 give none.
            Assert.Equal(new[] { "a1-b2 phoneNumber 020 1", "a1-b2 mobileNumber 06 1", "a1-b2 fax 020 2", "c3-d4 mobileNumber 06 2" },
                records.Select(r => $"{r.Identifier} {r.PhoneLabel} {r.PhoneNumber}"));
            var mobile = records[3];
            Assert.Equal("de Vries, Bram", mobile.DisplayName);
            Assert.Equal("Person", mobile.Type);
            // The link carries the id without its dashes, so c3-d4 becomes c3d4.
            Assert.Equal($"{url}tas/secure/contained/person?unid=c3d4", mobile.PopUpUri);
            // The counts are persons read so far, not records, which would be 3 and then 4.
            Assert.Equal(new[] { "INFO: Persons: 2 records read", "INFO: Persons: 3 records read" }, log.Where(l => l.StartsWith("INFO")));
        }

        [Theory]
        [InlineData("", "operator", "secret", "Please provide your Topdesk URL")]
        [InlineData("http://localhost/", "", "secret", "Missing UserName")]
        [InlineData("http://localhost/", "operator", "", "Missing Password")]
        public void Initialize_WithoutASetting_Throws(string Url, string UserName, string Password, string Message)
        {
            // No server runs here, so the missing setting must be refused before any request is
            // made.
            var ex = Assert.Throws<ArgumentException>(() => datasource().Initialize(settings(Url, UserName, Password), true));

            // StartsWith allows for the parameter name that ArgumentException may append to its
            // message.
            Assert.StartsWith(Message, ex.Message);
        }

        [Fact]
        public void Initialize_WithAWrongPassword_FailsToGetAToken()
        {
            string url = serve();

            var ex = Assert.Throws<InvalidOperationException>(() => datasource().Initialize(settings(url, Password: "wrong"), true));

            Assert.StartsWith("Failed to retrieve operator Token from Topdesk", ex.Message);
        }

        [Fact]
        public void ReadRecords_WithoutPersons_FinishesEmpty()
        {
            var source = datasource();
            source.Initialize(settings(serve()), true);

            Assert.Empty(source.ReadRecords(100));
        }
    }
}
