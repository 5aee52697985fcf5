/*
 * Implements Send-Dynamics365NextUrl, which fetches an already complete URL, such as a next-page
 * link, with a GET through Dynamics365SimpleRequestHandler and writes the resulting APIResponse.
 */
using Dynamics365Cmdlet.Workets;
using System;
using System.Management.Automation;

namespace Dynamics365Cmdlet.CmdletApi
{
    [Cmdlet(VerbsCommunications.Send, "Dynamics365NextUrl")]
    public class APIRequestNext : PSCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Bearer token required to perform requests to Dynamics365 API")]
        public string BearerToken { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Next url")]
        public string NextUrl { get; set; }

        protected override void ProcessRecord()
        {
            Dynamics365SimpleRequestHandler requestHandler = new Dynamics365SimpleRequestHandler();
            try
            {
                var result = requestHandler.SendRequest(NextUrl, BearerToken);
                WriteObject(result);
            }
            catch (Exception ex)
            {
                // As in Send-Dynamics365Request, a thrown exception, such as the one for a blank
                // NextUrl, is written as an unsuccessful response with StatusCode 0.
                var errorResult = new Entities.APIResponse();
                errorResult.IsSuccessful = false;
                errorResult.StatusCode = 0;
                errorResult.ErrorMessage = $"Got exception while sending request to API - {ex}";
                WriteObject(errorResult);
            }
        }
    }
}
