using System.Diagnostics;

namespace BradaLin.Tests;

// The PowerShell host runs a command, prints its output and hands the shell's exit code back unchanged.
public class PowerShellHostTests
{
    [Fact]
    public void CommandOutputAndExitCodeComeBack()
    {
        var host = Path.Combine(AppContext.BaseDirectory, "runtime", "ps", "BradaLinPs.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { host, "-NoProfile", "-Command", "Write-Output (6*7); exit 7" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal("42", output.Trim());
        Assert.Equal(7, process.ExitCode);
    }
}
