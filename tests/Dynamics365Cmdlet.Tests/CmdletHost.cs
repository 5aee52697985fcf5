using Dynamics365Cmdlet.CmdletApi;
using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Dynamics365Cmdlet.Tests
{
    /// <summary>
    /// Runs one cmdlet the way PowerShell runs it: a runspace that imports the built module, then
    /// AddCommand with named parameters.
    /// </summary>
    public static class CmdletHost
    {
        public static Collection<PSObject> Invoke(string command, Hashtable parameters)
        {
            var sessionState = InitialSessionState.Create();
            sessionState.ImportPSModule(typeof(APIRequestHandler).Assembly.Location);
            using (var powerShell = PowerShell.Create(sessionState))
            {
                return powerShell.AddCommand(command).AddParameters(parameters).Invoke();
            }
        }
    }
}
