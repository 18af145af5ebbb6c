/*
 * Downloads records from a TOPdesk REST API in pages and hands them out in portions of a size the
 * caller chooses. The constructor checks the settings and at once logs in with Basic
 * authentication to get an operator token, which every later paged request sends in a TOKEN
 * header. SetEndpoint resets the paging state for one endpoint. ReadNextObjectsFromEndpoint then
 * fetches pages into a buffer until it holds enough records or the server reports the end, and
 * returns up to the requested number. Callers must construct, call SetEndpoint, then read
 * repeatedly until IsFinishedReadingEndpoint returns true.
 */
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace BravaLor.Datasources.Topdesk.RUS2015.API
{
    public class TopdeskApi : LogBase
    {
        /// <summary>
        /// Prefix joined with the endpoint's relative ApiRequest; it ends in '/', so Path.Combine
        /// adds no separator of its own.
        /// </summary>
        const string constApiPath = "/tas/api/";
        const string constOperatorLoginRequest = "login/operator";


        private TopdeskApiSettings settings;
        private TopdeskEndpoint endpoint;

        /// <summary>
        /// Upper bound for page_size; a larger Portion is still served, but it takes several
        /// requests.
        /// </summary>
        const int constApiPageLimit = 100;
        /// <summary>
        /// Records downloaded but not yet returned; the surplus carries over from one read call to
        /// the next.
        /// </summary>
        private List<JToken> unprocessedData;
        /// <summary>
        /// Value of the start parameter for the next page request, advanced by the page size after
        /// every request.
        /// </summary>
        private int skip;
        private string token;
        /// <summary>
        /// Set when the server signals there are no more pages, even while buffered records are
        /// still waiting to be returned.
        /// </summary>
        private bool finishedDownloading;
        /// <summary>
        /// Set only once downloading is done and the buffer has been handed out completely.
        /// </summary>
        private bool finishedReadingEndpoint;

        public TopdeskApi(TopdeskApiSettings Settings)
        {
            settings = Settings;

            // Check the settings
            if (settings == null)
            {
                throw new ArgumentException("Invalid Topdesk settings.");
            }

            if (String.IsNullOrEmpty(settings.Url))
            {
                throw new ArgumentException("Domain");
            }
            if (String.IsNullOrEmpty(settings.UserName))
            {
                throw new ArgumentException("UserName");
            }
            if (String.IsNullOrEmpty(settings.Password))
            {
                throw new ArgumentException("Password");
            }

            // Successfully created a connector. 
            // Request the Token that will be used to query the API with.
            token = getOperatorToken(settings.Url, settings.UserName, settings.Password);
         }

        private string getOperatorToken(string Domain, string UserName, string Password)
        {
            try
            {
                // Create a json API-Request for the current endpoint
                UriBuilder Url = new UriBuilder(Domain);
                // Yields the path "/tas/api/login/operator" on the given host.
                Url.Path = System.IO.Path.Combine(constApiPath, constOperatorLoginRequest);
                HttpWebRequest request = WebRequest.Create(Url.Uri) as HttpWebRequest;
                request.Method = "GET";

                // Add authentication to request according to TOPdesk API instructions
                // https://developers.topdesk.com/tutorial.html#how-to_authenticate-api
                string credentials = Convert.ToBase64String(
                           Encoding.ASCII.GetBytes(String.Format("{0}:{1}", UserName, Password))
                           );
                // Basic scheme: base64 of the ASCII bytes of "user:password".
                request.Headers["Authorization"] = "Basic " + credentials;
                request.Accept = "text/html";

                // Response is expected as a stream of json data
                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    // The whole response body is used as the token without parsing or trimming.
                    var responseText = reader.ReadToEnd();
                    base.fireLog(DatasourceLogLevel.DEBUG, "Received operator token from json API");
                    return responseText;
                }
            }
            catch (WebException ex)
            {
                // Connection and HTTP errors are rethrown with the server message kept in the
                // text.
                throw new InvalidOperationException($"Failed to retrieve operator Token from Topdesk with message: \"{ex.Message}\"", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to retrieve operator Token from Topdesk", ex);
            }
        }

        public List<TopdeskEndpoint> Endpoints()
        {
            // This Datasource only support phone numbers from the end-users
            var result = new List<TopdeskEndpoint>();
            // Persons is the only endpoint offered, and its name is what the datasource switches
            // on.
            result.Add(new TopdeskEndpoint { Name = "Persons", ApiRequest= "persons" }) ;

            return result;
        }

        /// <summary>
        /// Must be called before reading, because it creates the buffer and restarts paging at
        /// offset 0.
        /// </summary>
        public void SetEndpoint(TopdeskEndpoint Endpoint)
        {
            endpoint = Endpoint;

            unprocessedData = new List<JToken>();
            finishedDownloading = false;
            finishedReadingEndpoint = false;
            skip = 0;
        }

        public bool IsFinishedReadingEndpoint()
        {
            return finishedReadingEndpoint;
        }

        /// <summary>
        /// Returns at most Portion records. When Portion is 0, no page is requested and an empty
        /// list comes back.
        /// </summary>
        public IEnumerable<JToken> ReadNextObjectsFromEndpoint(int Portion)
        {
            if (endpoint != null)
            {
                int pageSize = Portion;
                if (pageSize > constApiPageLimit)
                    pageSize = constApiPageLimit;

                // Example with Portion 250 and statuses of 206: requests start at 0, 100 and 200
                // with page_size 100, until the buffer reaches 300 or a 200 or 204 response ends
                // the downloading.
                while((unprocessedData.Count() < Portion) && !finishedDownloading)
                {
                    var request = apiEndpointRequest(skip, pageSize);
                    var response = request.GetResponse() as HttpWebResponse;
                    // 200 is treated as the last page and 206 as more to come. 204 ends
                    // downloading with nothing added. Any other status adds nothing, but skip
                    // still advances.
                    switch (response.StatusCode) //200, 206, 204
                    {
                        case HttpStatusCode.OK:
                            unprocessedData.AddRange(processApiResponse(response));
                            finishedDownloading = true;
                            break;
                        case HttpStatusCode.NoContent:
                            finishedDownloading = true;
                            break;
                        case HttpStatusCode.PartialContent:
                            unprocessedData.AddRange(processApiResponse(response));
                            break;
                    }
                    // Advances by the requested page size, not by the number of records actually
                    // received.
                    skip += pageSize;
                }

                // take no more records than requested or available.
                int RecordCount = unprocessedData.Count();
                int takeRecords = Portion;
                // Example: with 30 records buffered, Portion 50 and downloading finished, all 30
                // are returned and the endpoint is marked done. With 120 buffered, 50 are returned
                // and 70 stay.
                if(RecordCount <= Portion)
                {
                    takeRecords = RecordCount;
                    if(finishedDownloading)
                    {
                        finishedReadingEndpoint = true;
                    }
                }

                // Extract the current portion of records
                var result = unprocessedData.GetRange(0, takeRecords);

                // Remove from the unprocessed records
                unprocessedData.RemoveRange(0, takeRecords);

                return result;
            }

            // Very unexpected
            throw new InvalidOperationException("Endpoint not set");
        }

        private List<JToken> processApiResponse(HttpWebResponse response)
        {
            List<JToken> result = new List<JToken>();

            // Response is expected as a stream of json data
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                var responseText = reader.ReadToEnd();
                base.fireLog(DatasourceLogLevel.DEBUG, $"Response from json API: {responseText}");
                
                // A single object becomes one record and an array becomes one record per element.
                // Any other JSON type gives an empty list.
                JToken root = JToken.Parse(responseText);
                if (root != null)
                {
                    switch (root.Type)
                    {
                        case JTokenType.Object:
                            result.Add(root); // Add a single JObject
                            break;
                        case JTokenType.Array:
                            result.AddRange(root); // Add a list of objects
                            break;
                    }
                }
            }

            return result;
        }
        
        private HttpWebRequest apiEndpointRequest(int? Start = null, int? PageSize = null)
        {
            try
            {
                // Create a json API-Request for the current endpoint
                UriBuilder Url = new UriBuilder(settings.Url);
                // Resolves to /tas/api/ followed by the endpoint's ApiRequest, for example
                // /tas/api/persons.
                Url.Path = System.IO.Path.Combine(constApiPath, endpoint.ApiRequest);
                var query = HttpUtility.ParseQueryString(Url.Query);
                // start is the zero-based offset and page_size is the count, both taken from the
                // paging state in ReadNextObjectsFromEndpoint.
                query["start"] = Start.ToString();
                query["page_size"] = PageSize.ToString();
                Url.Query = query.ToString();

                // Create the request
                HttpWebRequest request = WebRequest.Create(Url.Uri) as HttpWebRequest;
                request.Accept = "application/json";
                request.Method = "GET";
                // Sends the token obtained at construction; no new login is attempted here.
                request.Headers["Authorization"] = string.Format("TOKEN id=\"{0}\"", token);
                return request;
            }
            catch (WebException wex)
            {
                base.fireLog(DatasourceLogLevel.ERROR, $"API request failed with message:");
                var response = wex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseText = reader.ReadToEnd();
                        throw new InvalidOperationException("API request failed. TBD");
                    }
                }
                else
                {
                    throw new InvalidOperationException($"API request failed with message: {wex.Message}");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"API Request failed with exception: {ex.Message}");
            }
        }
    }
}
