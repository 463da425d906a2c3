using System.Diagnostics;
using Avalonia.Headless.XUnit;
using BradaLin.Core;

namespace BradaLin.Tests;

// The door against the worker stand-in laid beside the test binary.
public class DoorTests
{
    static async Task<Described> Told()
    {
        var (told, error) = await Door.Describe();
        Assert.True(told != null, error);
        return told!;
    }

    // Runs to the end through the Runner, as the window does; Finished must come after the last batch.
    static async Task<(List<string> Lines, int Code, bool Stopped)> RunToEnd(ProcessStartInfo start, Action<Runner, List<string>>? seen = null)
    {
        Runner runner = new();
        List<string> lines = [];
        TaskCompletionSource<(int, bool)> done = new();
        runner.Output += batch =>
        {
            Assert.False(done.Task.IsCompleted);
            lines.AddRange(batch);
            seen?.Invoke(runner, lines);
        };
        runner.Finished += (code, stopped) => done.SetResult((code, stopped));
        Assert.Null(runner.Start(start));
        Assert.NotNull(runner.Start(start));
        var (code, stopped) = await done.Task.WaitAsync(TimeSpan.FromSeconds(90));
        Assert.False(runner.Running);
        return (lines, code, stopped);
    }

    static ProcessStartInfo Command(Described told, string shell, string command)
    {
        Node node = told.CardOperations.Single(one => one.Id == "terminal_command");
        Assert.Equal("", Door.Prepare(new System.Text.Json.Nodes.JsonObject { ["shell"] = shell, ["command"] = command }.ToJsonString()));
        return Door.Run(node.Id, "", "", "", null);
    }

    [Fact]
    public async Task DescribeLinksPagesAndNodesBack()
    {
        Assert.True(Door.Ready, Door.Trouble);
        Described told = await Told();
        Assert.NotEmpty(told.Layout.Sections);
        foreach (Section section in told.Layout.Sections)
            foreach (Page page in section.Pages)
            {
                Assert.Same(section, page.Section);
                Assert.All(page.Operations, node => Assert.Same(page, node.Page));
            }
        // Nodes outside the sections still have a page, one without a section.
        Assert.All(told.Layout.Service.Concat(told.Layout.Folders).Concat(told.CardOperations),
            node => Assert.Null(node.Page.Section));
        Assert.NotEqual("", told.Paths.Input);
    }

    [Fact]
    public void ReadTakesOnlyEventLines()
    {
        DoorEvent? progress = Door.Read("@@event {\"kind\":\"progress\",\"progress\":0.25}");
        Assert.Equal(("progress", 0.25), (progress?.Kind, progress?.Progress));
        DoorEvent? end = Door.Read("@@event {\"kind\":\"finished\",\"outcome\":\"failed\",\"message\":\"exit code 3\"}");
        Assert.Equal(("failed", "exit code 3"), (end?.Outcome, end?.Message));
        Assert.Null(Door.Read("plain output"));
        Assert.Null(Door.Read("\u001b[32m@@event {\"kind\":\"progress\"}"));
        Assert.Null(Door.Read("@@event not json"));
    }

    // Any process on the machine can read a command line; the secret rides in the environment.
    [Fact]
    public void SecretStaysOffTheWorkersCommandLine()
    {
        const string secret = "s3cr3t-Пароль";
        ProcessStartInfo start = Door.Run("set_password", "", "", "password", secret);
        Assert.DoesNotContain(secret, string.Join(" ", start.ArgumentList));
    }

    [AvaloniaFact]
    public async Task StopEndsTheWholeTree()
    {
        Described told = await Told();
        int shell = 0;
        var (_, _, stopped) = await RunToEnd(Command(told, "cmd", "echo $$; sleep 60"), (runner, lines) =>
        {
            if (shell == 0 && lines.Skip(1).FirstOrDefault() is { } pid && int.TryParse(pid, out shell))
                runner.Stop();
        });
        Assert.True(stopped);
        // Gone, or a zombie waiting to be reaped.
        string stat = "/proc/" + shell + "/stat";
        for (int wait = 0; wait < 30 && File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z "); wait++)
            await Task.Delay(100);
        Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), "the command's shell outlived the stop");
    }
}
