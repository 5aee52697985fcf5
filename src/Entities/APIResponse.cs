/*
 * Result object written by the request cmdlets, for success and failure alike.
 */
namespace Dynamics365Cmdlet.Entities
{
    public class APIResponse
    {
        public bool IsSuccessful { get; set; }
        public string Content { get; set; }
        public string ErrorMessage { get; set; }
        public int StatusCode { get; set; }
    }
}
