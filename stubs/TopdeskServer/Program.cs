// Stand-in for the TOPdesk server: serves persons.json until it is ended.
// Usage: dotnet run --project stubs/TopdeskServer -- <port> <operator> <password> <persons.json>
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;

var server = new TopdeskServer.TopdeskServer(int.Parse(args[0]), args[1], args[2], JArray.Parse(File.ReadAllText(args[3])));
server.Start();
Console.WriteLine($"TOPdesk stand-in listening on http://127.0.0.1:{args[0]}/");
Thread.Sleep(Timeout.Infinite);
