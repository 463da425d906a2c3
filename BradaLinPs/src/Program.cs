/*
 * Starts the PowerShell console host with this process's arguments and returns its exit code.
 */
using Microsoft.PowerShell;

namespace BradaLin.Ps;

internal static class Program
{
    static int Main(string[] args)
    {
        return UnmanagedPSEntry.Start(args, args.Length);
    }
}
