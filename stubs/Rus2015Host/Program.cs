// Stand-in for the RUS2015 host: loads the TOPdesk plug-in, initializes it with a settings file and prints its fields and records.
// Usage: dotnet run --project stubs/Rus2015Host -- <settings.json>
using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

var plugin = Assembly.Load("DatasourceTopdesk");
var type = plugin.GetTypes().First(t => t.IsSubclassOf(typeof(SimpleEndpointConnectorDatasourceBase)) && !t.IsAbstract);
var datasource = (SimpleEndpointConnectorDatasourceBase)Activator.CreateInstance(type);
datasource.OnLog += (sender, e) => Console.Error.WriteLine($"{e.Level}: {e.Message}");

var settings = datasource.Initialize(File.ReadAllText(args[0]), true);
var output = new JObject
{
    ["Settings"] = JToken.Parse(settings),
    ["Fields"] = JArray.FromObject(datasource.AutoCreateFields(), JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } })),
    ["Records"] = JArray.FromObject(datasource.ReadRecords(100))
};
Console.WriteLine(output.ToString());
