// Stand-in for the TOPdesk server: the part of its REST API that the plug-in calls (operator login, paged persons), on loopback.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace TopdeskServer
{
    public class TopdeskServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string credentials;
        private readonly JArray persons;
        private readonly HashSet<string> tokens = new HashSet<string>();

        public TopdeskServer(int Port, string Operator, string Password, JArray Persons)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            credentials = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Operator}:{Password}"));
            persons = Persons;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(serve);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                using (var response = context.Response)
                {
                    answer(context.Request, response);
                }
            }
        }

        private void answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string authorization = request.Headers["Authorization"];
            switch (request.Url.AbsolutePath)
            {
                case "/tas/api/login/operator":
                    if (authorization != credentials)
                    {
                        response.StatusCode = 401;
                        return;
                    }
                    string token = Guid.NewGuid().ToString("N");
                    lock (tokens) tokens.Add($"TOKEN id=\"{token}\"");
                    write(response, 200, token);
                    return;
                case "/tas/api/persons":
                    bool known;
                    lock (tokens) known = tokens.Contains(authorization);
                    if (!known)
                    {
                        response.StatusCode = 401;
                        return;
                    }
                    int.TryParse(request.QueryString["start"], out int start);
                    if (!int.TryParse(request.QueryString["page_size"], out int pageSize) || pageSize < 1)
                    {
                        pageSize = 10;
                    }
                    if (start >= persons.Count)
                    {
                        response.StatusCode = 204;
                        return;
                    }
                    var page = new JArray(persons.Skip(start).Take(pageSize));
                    write(response, start + pageSize < persons.Count ? 206 : 200, page.ToString());
                    return;
                default:
                    response.StatusCode = 404;
                    return;
            }
        }

        private static void write(HttpListenerResponse response, int StatusCode, string Body)
        {
            byte[] body = Encoding.UTF8.GetBytes(Body);
            response.StatusCode = StatusCode;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
