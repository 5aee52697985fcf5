/*
 * Implements Get-Dynamics365BearerToken, which asks an IOauthTokenRequester for an access token
 * using the tenant, client credentials and resource. It writes the token string to the pipeline,
 * ready to pass as BearerToken to the request cmdlets. PowerShell uses the parameterless
 * constructor, which creates the real requester; the other constructor accepts a substitute. Run
 * lets code outside a PowerShell host trigger ProcessRecord directly.
 */
using Dynamics365Cmdlet.Interfaces;
using Dynamics365Cmdlet.Workets;
using System;
using System.Management.Automation;

namespace Dynamics365Cmdlet.CmdletApi
{
    [Cmdlet( VerbsCommon.Get, "Dynamics365BearerToken")]
    public class GetDynamics365BearerToken : PSCmdlet
    {
        /// <summary>
        /// This is never null after construction, because one constructor creates it and the other
        /// rejects null.
        /// </summary>
        private IOauthTokenRequester _oAuthTokenRequester;

        [Parameter(Mandatory = true, HelpMessage = "Directory (tenant) ID, for an application registered at Microsoft identity platform. For example: 00000000-0000-0000-0000-000000000000. Will be used for building login endpoint like: https://login.microsoftonline.com/00000000-0000-0000-0000-000000000000/oauth2/token")]
        public string TenantID { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Client ID for getting requested bearer token (for example 00000000-0000-0000-0000-000000000000)")]
        public string ClientID { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Client secret for getting requested bearer token")]
        public string ClientSecret { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Resource you are requesting token for. Base URL of your organization, for example: https://yourorg.api.crm4.dynamics.com/")]
        public string Resource { get; set; }


        /// <summary>
        /// Default ctor to create OAuthTokenRequester object
        /// </summary>
        public GetDynamics365BearerToken() {

             _oAuthTokenRequester = new OAuthTokenRequester();

       }
        /// <summary>
        /// Used for testing purposes to inject mock OAuthTokenRequester
        /// </summary>
        /// <param name="mockTokenRequester">IOauthTokenRequester instance</param>
        public GetDynamics365BearerToken(IOauthTokenRequester mockTokenRequester)
        {
            _oAuthTokenRequester = mockTokenRequester ?? throw new ArgumentNullException( $"{nameof(IOauthTokenRequester)} should not be empty, or call parametreless constructor");

        }

        /// <summary>
        /// Method to use in testing to mimick PowerShell cmdlet call
        /// </summary>
        public void Run()
        {
            this.ProcessRecord();
        }

        protected override void ProcessRecord()
        {
            // Unlike in the request cmdlets, failures here are not wrapped. A null or blank token,
            // as returned when the reply holds no access_token, becomes a terminating exception,
            // and exceptions from the requester propagate as well.
            var bearerToken = _oAuthTokenRequester.RequestBerarerToken(TenantID, ClientID, ClientSecret, Resource);

            if (string.IsNullOrWhiteSpace(bearerToken))
                throw new Exception("Unable to get bearer token - result returned as empty");

            WriteObject(bearerToken);
        }
    }
}
