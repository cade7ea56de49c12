/*
 * Starts the PowerShell console host with the program's arguments and returns its result as the
 * exit code.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace VelteVan.Ps;
static class Program {
    static int Main(string[] args) {
        return Microsoft.PowerShell.UnmanagedPSEntry.Start(args, args.Length);
    }
}
