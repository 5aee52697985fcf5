/*
 * Points Get-Dynamics365BearerToken at a local TestListener through the
 * DYNAMICS365_LOGIN_BASE_ADDRESS environment variable, then checks the form the cmdlet posts and
 * the error it gives for failed answers. xUnit builds a new instance for each test, so each test
 * gets its own listener, with the variable set in the constructor and cleared in Dispose.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Web;
using Xunit;

namespace Dynamics365Cmdlet.Tests
{
    public class BearerTokenTests : IDisposable
    {
        private readonly TestListener _listener = new TestListener();

        public BearerTokenTests()
        {
            Environment.SetEnvironmentVariable("DYNAMICS365_LOGIN_BASE_ADDRESS", _listener.BaseAddress);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DYNAMICS365_LOGIN_BASE_ADDRESS", null);
            _listener.Dispose();
        }

        private static Hashtable TokenParameters()
        {
            // The ampersand in the secret checks that the cmdlet form-encodes its values; sent
            // raw, it would split the client_secret field and the assertion on that field would
            // fail.
            return new Hashtable
            {
                ["TenantID"] = "tenant-1",
                ["ClientID"] = "client-1",
                ["ClientSecret"] = "secret&1",
                ["Resource"] = "https://org.example/",
            };
        }

        [Fact]
        public void PostsClientCredentialsToTenantTokenEndpointAndWritesAccessToken()
        {
            _listener.Body = "{\"token_type\":\"Bearer\",\"expires_in\":3599,\"access_token\":\"abc.def\"}";

            var output = CmdletHost.Invoke("Get-Dynamics365BearerToken", TokenParameters());

            Assert.Equal("abc.def", Assert.Single(output).BaseObject);
            Assert.True(_listener.Requests.TryDequeue(out var request));
            Assert.Equal("POST", request.Method);
            Assert.Equal("/tenant-1/oauth2/token", request.RawUrl);
            // ParseQueryString decodes the url-encoded body, so the assertions compare decoded
            // values.
            var form = HttpUtility.ParseQueryString(request.Body);
            Assert.Equal("client_credentials", form["grant_type"]);
            Assert.Equal("client-1", form["client_id"]);
            Assert.Equal("secret&1", form["client_secret"]);
            Assert.Equal("https://org.example/", form["resource"]);
        }

        [Fact]
        public void TokenAnswerWithoutAccessTokenEndsWithError()
        {
            // A 401 whose JSON body has no access_token ends with the same message as a missing
            // body.
            _listener.StatusCode = 401;
            _listener.Body = "{\"error\":\"invalid_client\"}";

            var error = Assert.ThrowsAny<RuntimeException>(() => CmdletHost.Invoke("Get-Dynamics365BearerToken", TokenParameters()));

            Assert.Equal("Unable to get bearer token - result returned as empty", error.Message);
        }

        [Fact]
        public void EmptyOrMissingTokenAnswerEndsWithBlankTokenError()
        {
            // Body is left empty, so the 500 answer carries no content.
            _listener.StatusCode = 500;

            var emptyBody = Assert.ThrowsAny<RuntimeException>(() => CmdletHost.Invoke("Get-Dynamics365BearerToken", TokenParameters()));

            // Closing the listener partway through means the second call gets no HTTP answer at
            // all, which the cmdlet reports with the same message.
            _listener.Dispose();
            var noAnswer = Assert.ThrowsAny<RuntimeException>(() => CmdletHost.Invoke("Get-Dynamics365BearerToken", TokenParameters()));

            Assert.Equal("Unable to get bearer token - result returned as empty", emptyBody.Message);
            Assert.Equal("Unable to get bearer token - result returned as empty", noAnswer.Message);
        }
    }
}
