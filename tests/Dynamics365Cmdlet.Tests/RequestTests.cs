/*
 * Drives Send-Dynamics365Request and Send-Dynamics365NextUrl against a TestListener made for each
 * test, and checks both what reaches the wire and the APIResponse each cmdlet writes. The tests
 * cover how status codes map to IsSuccessful and ErrorMessage, and which bad inputs stop a request
 * before it is sent. Send-Dynamics365Request builds its URL from APIBaseAddress plus the endpoint
 * suffix, while Send-Dynamics365NextUrl is handed the whole URL.
 */
using Dynamics365Cmdlet.Entities;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Xunit;

namespace Dynamics365Cmdlet.Tests
{
    public class RequestTests : IDisposable
    {
        private readonly TestListener _listener = new TestListener();

        public void Dispose()
        {
            _listener.Dispose();
        }

        /// <summary>
        /// A null apiBaseAddress falls back to the listener's address, so callers can still pass a
        /// blank one (" ") to test the cmdlet's own check.
        /// </summary>
        private Collection<PSObject> SendRequest(string method, string jsonPayload, string apiBaseAddress = null, string bearerToken = "token-1")
        {
            return CmdletHost.Invoke("Send-Dynamics365Request", new Hashtable
            {
                ["Method"] = method,
                ["BearerToken"] = bearerToken,
                ["APIBaseAddress"] = apiBaseAddress ?? _listener.BaseAddress + "/api/data/v9.1",
                ["EndpointSiffix"] = "/accounts",
                ["JsonPayload"] = jsonPayload,
            });
        }

        private APIResponse SendNextUrl(string nextUrl, string bearerToken = "token-1")
        {
            var output = CmdletHost.Invoke("Send-Dynamics365NextUrl", new Hashtable { ["BearerToken"] = bearerToken, ["NextUrl"] = nextUrl });
            // Assert.Single fails the test unless the cmdlet writes exactly one object.
            return (APIResponse)Assert.Single(output).BaseObject;
        }

        [Fact]
        public void SendRequestPostsPayloadToJoinedAddressWithBearerToken()
        {
            _listener.StatusCode = 204;

            var response = (APIResponse)Assert.Single(SendRequest("Post", "{\"name\":\"Contoso\"}")).BaseObject;

            Assert.True(response.IsSuccessful);
            Assert.Equal(204, response.StatusCode);
            // With the listener's Body left empty, a 204 answer gives a null Content rather than
            // an empty string.
            Assert.Null(response.Content);
            Assert.True(_listener.Requests.TryDequeue(out var request));
            Assert.Equal("POST", request.Method);
            Assert.Equal("/api/data/v9.1/accounts", request.RawUrl);
            Assert.Equal("Bearer token-1", request.Headers["Authorization"]);
            Assert.StartsWith("application/json", request.Headers["Content-Type"]);
            Assert.Equal("{\"name\":\"Contoso\"}", request.Body);
        }

        [Fact]
        public void SendNextUrlGetsTheLinkUnchanged()
        {
            _listener.Body = "{\"value\":[{\"name\":\"Fabrikam\"}]}";
            // The skiptoken stays percent-encoded; matching RawUrl exactly shows the cmdlet
            // neither decodes nor re-encodes the link.
            var path = "/api/data/v9.1/accounts?$select=name&$skiptoken=%3Ccookie%20pagenumber=%222%22%20/%3E";

            var response = SendNextUrl(_listener.BaseAddress + path);

            Assert.True(response.IsSuccessful);
            Assert.Equal(_listener.Body, response.Content);
            Assert.True(_listener.Requests.TryDequeue(out var request));
            Assert.Equal("GET", request.Method);
            Assert.Equal(path, request.RawUrl);
            Assert.Equal("Bearer token-1", request.Headers["Authorization"]);
        }

        /// <summary>
        /// Only 200 counts as success; 401 gives a hint to fetch a new token; any other code,
        /// including 2xx ones such as 201, fails with a message that quotes the status name and the
        /// body. Both cmdlets keep Content in every case.
        /// </summary>
        [Theory]
        [InlineData(200, true, null)]
        [InlineData(401, false, "Your access token is not valid or expired. You should use Get-Dynamics365BearerToken first to get valid token.")]
        [InlineData(201, false, "Server returned 'Created' status code with content '{\"id\":1}'")]
        public void BothRequestCmdletsMapStatus(int statusCode, bool isSuccessful, string errorMessage)
        {
            _listener.StatusCode = statusCode;
            _listener.Body = "{\"id\":1}";

            var responses = new[]
            {
                (APIResponse)Assert.Single(SendRequest("Get", null)).BaseObject,
                SendNextUrl(_listener.BaseAddress + "/api/data/v9.1/accounts"),
            };

            foreach (var response in responses)
            {
                Assert.Equal(statusCode, response.StatusCode);
                Assert.Equal(isSuccessful, response.IsSuccessful);
                Assert.Equal(errorMessage, response.ErrorMessage);
                Assert.Equal("{\"id\":1}", response.Content);
            }
        }

        /// <summary>
        /// "42" is valid JSON but not an object, and the second payload is cut off; either way the
        /// cmdlet answers with status 0 and the listener receives nothing.
        /// </summary>
        [Theory]
        [InlineData("42")]
        [InlineData("{\"name\":")]
        public void InvalidJsonPayloadSendsNothing(string jsonPayload)
        {
            var response = (APIResponse)Assert.Single(SendRequest("Post", jsonPayload)).BaseObject;

            Assert.False(response.IsSuccessful);
            Assert.Equal(0, response.StatusCode);
            Assert.Contains("JsonPayload is not a valid JSON object", response.ErrorMessage);
            Assert.Empty(_listener.Requests);
        }

        [Fact]
        public void BlankJsonPayloadSendsNoBody()
        {
            _listener.StatusCode = 204;

            // A payload of only whitespace counts as no payload: no body is sent and no
            // Content-Type header.
            SendRequest("Patch", "   ");

            Assert.True(_listener.Requests.TryDequeue(out var request));
            Assert.Equal("PATCH", request.Method);
            Assert.Equal("", request.Body);
            Assert.Null(request.Headers["Content-Type"]);
        }

        /// <summary>
        /// Here a blank token gives a status-0 response instead of an error, unlike
        /// Send-Dynamics365Request in the theory below, which ends with an error.
        /// </summary>
        [Fact]
        public void WhitespaceBearerTokenToNextUrlGivesStatusZero()
        {
            var response = SendNextUrl(_listener.BaseAddress + "/api/data/v9.1/accounts", " ");

            Assert.False(response.IsSuccessful);
            Assert.Equal(0, response.StatusCode);
            Assert.Empty(_listener.Requests);
        }

        [Theory]
        [InlineData(" ", "token-1")]
        [InlineData(null, " ")]
        public void WhitespaceBaseAddressOrTokenEndsSendRequestWithError(string apiBaseAddress, string bearerToken)
        {
            // The cmdlet's error comes out of Invoke as a RuntimeException or a subclass of it,
            // hence ThrowsAny.
            Assert.ThrowsAny<RuntimeException>(() => SendRequest("Get", null, apiBaseAddress, bearerToken));

            Assert.Empty(_listener.Requests);
        }
    }
}
