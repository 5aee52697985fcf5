/*
 * Sends a GET with a bearer token to a complete URL and maps the reply into an APIResponse using
 * the same status rules as Dynamics365RequestHandler.
 */
using Dynamics365Cmdlet.Entities;
using RestSharp;
using System;
using System.Net;

namespace Dynamics365Cmdlet.Workets
{
    // This class is for instances when the URL is complete and self-contained, such as when the URL
    // is provided with the "next page" setting of the request
    public class Dynamics365SimpleRequestHandler 
    {
        /// <summary>
        /// The class holds no state, so each call stands alone. Both arguments are checked for
        /// blank values before any request is made.
        /// </summary>
        public APIResponse SendRequest(string url, string bearerToken)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentNullException($"{nameof(url)} cannot be null at {nameof(SendRequest)} method");

            if (string.IsNullOrWhiteSpace(bearerToken))
                throw new ArgumentNullException($"{nameof(bearerToken)} cannot be null at {nameof(Dynamics365RequestHandler)} ctor");

            APIResponse response = new APIResponse();
            
            var client = new RestClient(url);
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", $"Bearer {bearerToken}");
            // This Content-Type header is sent even though the GET carries no body.
            request.AddHeader("Content-Type", "application/json");

            var result = client.Execute(request);
            client.Dispose();
            response.StatusCode = (int)result.StatusCode;

            // A 200 returns the body as success, and a 204 succeeds with Content null. A 401 gets
            // a fixed hint to fetch a new token. Anything else is unsuccessful, with a message
            // quoting the status and the body.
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
    }
}
