/*
 * Sends one authenticated request to the Dynamics 365 Web API by joining a fixed base address with
 * a per-call suffix, optionally attaching a JSON body. It maps the HTTP status into an
 * APIResponse. The constructor validates the address and token once, and each SendRequest builds
 * and disposes its own RestClient.
 */
using Dynamics365Cmdlet.Entities;
using Dynamics365Cmdlet.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Net;

namespace Dynamics365Cmdlet.Workets
{
    public class Dynamics365RequestHandler : IRequestHandler
    {
        string _apiBaseUrl;
        string _bearerToken;

        public Dynamics365RequestHandler(string apiBaseUrl, string bearerToken)
        {
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                throw new ArgumentNullException($"{nameof(apiBaseUrl)} cannot be null at {nameof(Dynamics365RequestHandler)} ctor");

            _apiBaseUrl = apiBaseUrl;

            if (string.IsNullOrWhiteSpace(bearerToken))
                throw new ArgumentNullException($"{nameof(bearerToken)} cannot be null at {nameof(Dynamics365RequestHandler)} ctor");
            _bearerToken = bearerToken;

            // The trailing slash added here, together with the one leading slash removed from the
            // suffix in SendRequest, lets the URL be joined by plain concatenation. For example,
            // ".../v9.1" and "/accounts" become ".../v9.1/accounts".
            if (!_apiBaseUrl.EndsWith("/"))
                _apiBaseUrl += "/";
        }

        public APIResponse SendRequest(Method method, string edpointSuffix, string jsonPayload)
        {
            if (string.IsNullOrWhiteSpace(edpointSuffix))
                throw new ArgumentNullException($"{nameof(edpointSuffix)} cannot be null at {nameof(SendRequest)} method");

            APIResponse response = new APIResponse();
            if(edpointSuffix.StartsWith("/"))
                edpointSuffix = edpointSuffix.Substring(1);
            
            var client = new RestClient(_apiBaseUrl + edpointSuffix);
            var request = new RestRequest();
            request.AddHeader("Authorization", $"Bearer {_bearerToken}");
            request.Method = method;

            // A blank payload sends no body and no Content-Type header. A non-blank payload that
            // fails IsValidJson throws before any network call.
            if(!string.IsNullOrWhiteSpace(jsonPayload))
            {
                if (!IsValidJson(jsonPayload))
                    throw new ArgumentException("JsonPayload is not a valid JSON object");

                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", jsonPayload, ParameterType.RequestBody);
            }

            var result = client.Execute(request);
            client.Dispose();
            response.StatusCode = (int)result.StatusCode;

            // Only 200 and 204 count as success, and 204 leaves Content null. Every other code,
            // including other 2xx codes such as 201, sets IsSuccessful to false and keeps the body
            // in Content. A 401 gets a fixed hint to fetch a new token; any other code gets a
            // message naming the status.
            switch (result.StatusCode)
            {
                case HttpStatusCode.OK:
                    response.IsSuccessful = true;
                    response.Content = result.Content;
                    break;
                case HttpStatusCode.NoContent:
                    response.IsSuccessful = true;
                    break;
                case HttpStatusCode.Unauthorized:
                    response.ErrorMessage = "Your access token is not valid or expired. You should use Get-Dynamics365BearerToken first to get valid token.";
                    response.Content = result.Content;
                    break;
                default:
                    response.ErrorMessage = $"Server returned '{result.StatusCode}' status code with content '{result.Content}'";
                    response.Content = result.Content;
                    break;
            }

            return response;
        }

        /// <summary>
        /// Accepts only text whose trimmed form is wrapped in braces or brackets and that
        /// JToken.Parse reads without error. A bare JSON value such as 42 or "text" is therefore
        /// rejected.
        /// </summary>
        private static bool IsValidJson(string strInput)
        {
            if (string.IsNullOrWhiteSpace(strInput))
                return false;
            strInput = strInput.Trim();
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || (strInput.StartsWith("[") && strInput.EndsWith("]")))
            {
                try
                {
                    JToken.Parse(strInput);
                    return true;
                }
                catch (JsonReaderException)
                { return false; }
                catch (Exception)
                { return false; }
            }
            return false;
        }
    }
}
