/*
 * Abstraction for sending one API call relative to a preset base address.
 */
using Dynamics365Cmdlet.Entities;
using RestSharp;

namespace Dynamics365Cmdlet.Interfaces
{
    public interface IRequestHandler
    {
        APIResponse SendRequest(Method method, string edpointSuffix, string jsonPayload);
    }
}
