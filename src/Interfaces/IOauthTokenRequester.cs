/*
 * Abstraction for obtaining a bearer token, letting tests substitute the requester.
 */
namespace Dynamics365Cmdlet.Interfaces
{
    public interface IOauthTokenRequester
    {
        string RequestBerarerToken(string tenantID, string clientID, string clientSecret, string resource);
    }
}
