/*
 * Obtains an access token from the identity platform using the OAuth client-credentials grant. It
 * sends a form-encoded POST carrying client ID, secret and resource to the tenant's oauth2/token
 * endpoint and reads only access_token from the JSON reply.
 */
using Dynamics365Cmdlet.Interfaces;
using Newtonsoft.Json;
using RestSharp;
using System;

namespace Dynamics365Cmdlet.Workets
{
    internal class OAuthTokenRequester : IOauthTokenRequester
    {
        public string RequestBerarerToken(string tenantID, string clientID, string clientSecret, string resource)
        {
            // DYNAMICS365_LOGIN_BASE_ADDRESS, when set, stands in place of the identity platform's host.
            var loginBaseAddress = Environment.GetEnvironmentVariable("DYNAMICS365_LOGIN_BASE_ADDRESS") ?? "https://login.microsoftonline.com";
            var client = new RestClient($"{loginBaseAddress}/{tenantID}/oauth2/token");
            var request = new RestRequest();
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            // On a POST with no explicit body, RestSharp sends these parameters as form fields in
            // the body, matching the Content-Type header above.
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("client_id", clientID);
            request.AddParameter("client_secret", clientSecret);
            request.AddParameter("resource", resource);
            request.Method = Method.Post;

           var rawResult = client.Execute(request);
            client.Dispose();

            // No answer or an empty body gives a null token, which the cmdlet rejects as blank.
            var result = JsonConvert.DeserializeObject<TokenResponse>(rawResult.Content ?? string.Empty);

            return result?.access_token;
        }

        /// <summary>
        /// The property name matches the JSON field exactly, so no mapping attribute is needed, and
        /// other fields in the reply are ignored.
        /// </summary>
        public class TokenResponse
        {
            public string access_token { get; set; }
        }
    }
}
