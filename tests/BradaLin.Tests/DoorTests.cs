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

    static IEnumerable<Node> PageNodes(Described told) =>
        told.Layout.Sections.SelectMany(section => section.Pages).SelectMany(page => page.Operations);

    static string Folder(params string[] files)
    {
        string folder = Path.Combine(Path.GetTempPath(), "door-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string file in files) File.WriteAllText(Path.Combine(folder, file), "x");
        return folder;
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

    [Fact]
    public async Task GateAndOptionsFollowTheSourceFolder()
    {
        Described told = await Told();
        Node gated = PageNodes(told).First(node => node.Gated);
        string empty = Folder(), full = Folder("one.iso");
        Assert.NotEqual("", await Door.Gate(gated.Id, "{}", empty, empty));
        Assert.Equal("", await Door.Gate(gated.Id, "{}", full, empty));

        Node node = PageNodes(told).First(one => one.Page.Source && one.Fields.Any(field => field.Dynamic));
        Field field = node.Fields.First(one => one.Dynamic);
        var (options, error) = await Door.Options(node.Id, field.Id, "{}", full, empty);
        Assert.Equal("", error);
        Assert.Contains(options, option => option.Key.Contains("one.iso"));
        (options, error) = await Door.Options(node.Id, field.Id, "{}", Path.Combine(empty, "missing"), empty);
        Assert.Empty(options);
        Assert.NotEqual("", error);
    }

    [Fact]
    public async Task PinIsKeptAndMarked()
    {
        Described told = await Told();
        Node node = PageNodes(told).First(one => one.Page.Source && one.Fields.Any(field => field.Dynamic && field.Pins.Length > 0));
        Field field = node.Fields.First(one => one.Dynamic && one.Pins.Length > 0);
        string source = Folder("a.iso", "b.iso");
        var (options, _) = await Door.Options(node.Id, field.Id, "{}", source, "");
        Option picked = options.Last(option => !option.Header && option.Key.Length > 0);
        Assert.Equal("", await Door.Pin(node.Id, field.Id, picked.Key, true));
        (options, _) = await Door.Options(node.Id, field.Id, "{}", source, "");
        Assert.True(options.Single(option => option.Key == picked.Key).Pinned);
        Assert.Equal("", await Door.Pin(node.Id, field.Id, picked.Key, false));
    }

    [Fact]
    public async Task PackagesAndLinkAnswer()
    {
        IReadOnlyList<Door.PackageState>? packages = await Door.Packages();
        Assert.NotNull(packages);
        Door.PackageState package = packages!.First();
        Assert.NotEqual("", package.Id);
        Reply reply = await Door.Call(["link", "--package", package.Id], 60000);
        Assert.Equal(0, reply.Code);
        Assert.Contains("\"url\"", reply.Out);
        Assert.Contains("http", reply.Out);
    }

    [AvaloniaFact]
    public async Task RunStreamsOutputAndEndsDone()
    {
        Described told = await Told();
        Node node = PageNodes(told).Single(one => one.Id == "gpu_drivers");
        Assert.Equal("", Door.Prepare("{\"note\":\"hello\"}"));
        var (lines, code, stopped) = await RunToEnd(Door.Run(node.Id, Folder(), Folder(), "", null));
        Assert.Equal((0, false), (code, stopped));
        Assert.Contains(lines, line => line.Contains("hello"));
        Assert.Contains(lines, line => Door.Read(line)?.Kind == "progress");
        Assert.Equal("done", lines.Select(Door.Read).Last(one => one != null)!.Outcome);
    }

    [AvaloniaFact]
    public async Task SecretReachesTheWorkerButNotTheLine()
    {
        Described told = await Told();
        Node node = PageNodes(told).Single(one => one.Id == "set_password");
        Assert.True(node.Asks.Secret);
        const string secret = "s3cr3t-Пароль";
        string line = Door.RunLine(node.Id, "", "", new() { ["user"] = "me" }, node.Prompt);
        Assert.DoesNotContain(secret, line);
        Assert.Contains(node.Prompt + "=•••", line);
        Assert.Contains("user=me", line);

        Assert.Equal("", Door.Prepare("{}"));
        ProcessStartInfo start = Door.Run(node.Id, Folder("a.iso"), Folder(), node.Prompt, secret);
        Assert.DoesNotContain(secret, string.Join(" ", start.ArgumentList));
        var (lines, code, _) = await RunToEnd(start);
        Assert.Equal(0, code);
        Assert.Contains(lines, one => one.Contains($"(secret arrived, {secret.Length} characters)"));
        Assert.DoesNotContain(lines, one => one.Contains(secret));
    }

    [AvaloniaFact]
    public async Task AskToStopEndsTheRunWith130()
    {
        Described told = await Told();
        Node node = PageNodes(told).Single(one => one.Id == "make_answer_file");
        Assert.Equal("", Door.Prepare("{}"));
        bool asked = false;
        var (_, code, stopped) = await RunToEnd(Door.Run(node.Id, Folder(), Folder(), "", null), (runner, lines) =>
        {
            if (!asked && lines.Any(line => Door.Read(line)?.Kind == "activity"))
                asked = Door.AskToStop() == "";
        });
        Assert.True(asked);
        Assert.Equal((130, false), (code, stopped));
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

    [AvaloniaFact]
    public async Task TerminalCommandsGiveOutputAndExitCode()
    {
        Described told = await Told();
        var (lines, code, _) = await RunToEnd(Command(told, "cmd", "echo from-sh; exit 3"));
        Assert.Equal(["[CMD] echo from-sh; exit 3", "from-sh", "[EXIT] 3"], lines.Where(line => Door.Read(line) == null).Take(3));
        Assert.Equal(1, code);
        Assert.Equal("exit code 3", lines.Select(Door.Read).Last(one => one != null)!.Message);

        (lines, code, _) = await RunToEnd(Command(told, "pwsh", "Write-Output (6*7)"));
        Assert.Contains("42", lines);
        Assert.Contains("[EXIT] 0", lines);
        Assert.Equal(0, code);
    }
}
