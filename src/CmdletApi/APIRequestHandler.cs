/*
 * Implements the Send-Dynamics365Request cmdlet. It relays one Web API call through an
 * IRequestHandler and writes the resulting APIResponse to the pipeline. The handler is either
 * injected through the constructor or built from APIBaseAddress and BearerToken on the first
 * record.
 */
using Dynamics365Cmdlet.Entities;
using Dynamics365Cmdlet.Interfaces;
using Dynamics365Cmdlet.Workets;
using RestSharp;
using System;
using System.Management.Automation;

namespace Dynamics365Cmdlet.CmdletApi
{
    [Cmdlet(VerbsCommunications.Send, "Dynamics365Request" )]
    public class APIRequestHandler : PSCmdlet
    {
        private IRequestHandler _requestHandler;

        [Parameter(Mandatory = true, HelpMessage = "Method i.e. Get, Post etc.")]
        public Method Method { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Bearer token required to perform requests to Dynamics365 API")]
        public string BearerToken { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Base API endpoint address like https://your-org.api.crm4.dynamics.com/api/data/v9.1/")]
        public string APIBaseAddress { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Suffix to append to APIBaseAddress, for example, systemusers(00000000-0000-0000-0000-000000000000)?$expand=systemuserroles_association")]
        public string EndpointSiffix { get; set; }

        [Parameter( HelpMessage = "Optional JSON request body")]
        public string JsonPayload { get; set; }

        public APIRequestHandler(IRequestHandler requestHandler)
        {
            _requestHandler = requestHandler ?? throw new ArgumentNullException($"Parameter cannot be null at {nameof(APIRequestHandler)} ctor");
        }

        public APIRequestHandler() { }

        protected override void ProcessRecord()
        {
            // The handler is built only once, on the first record, and outside the try. Later
            // records reuse the first address and token, and a blank address or token makes the
            // constructor throw as an ordinary cmdlet error instead of an APIResponse.
            if(_requestHandler == null)
                _requestHandler = new Dynamics365RequestHandler(APIBaseAddress, BearerToken);

            try
            {
                var result = _requestHandler.SendRequest(Method, EndpointSiffix, JsonPayload);
                WriteObject(result);
            }
            catch (Exception ex)
            {
                // Any failure during the send, including the ArgumentException for an invalid
                // JsonPayload, is written as an output object rather than thrown. Its StatusCode
                // is 0, which no HTTP reply carries, so scripts can check IsSuccessful instead of
                // catching.
                APIResponse errorResult = new APIResponse();
                errorResult.IsSuccessful = false;
                errorResult.StatusCode = 0;
                errorResult.ErrorMessage = $"Got exception while sending request to API - {ex}";
                WriteObject(errorResult);
            }
        }
    }
}
