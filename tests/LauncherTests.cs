/*
 * Runs the launcher executable under mono as a child process and checks its exit code and combined
 * output. Each test gets a fresh temporary folder holding the launcher's data directory, generated
 * disc images and setup output, and Dispose deletes it recursively. Disc images are built by
 * genisoimage, so both mono and genisoimage must be on the path. Exit code 2 marks argument errors
 * and 3 marks failures after arguments are accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class LauncherTests : IDisposable {
    /// <summary>
    /// Climbs four levels from the test binary's folder; both stubs/ and the launcher's build
    /// output are resolved from this root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The prefix ends in a space, so every path handed to the launcher contains a space, as "my
    /// disc.iso" does too.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("launcher ").FullName;
    string Data => Path.Combine(work, "data");
    public void Dispose() => Directory.Delete(work, true);

    // Runs the launcher from stubs/, as the README starts it, with its data under the test's folder.
    (int Code, string Output) Run(params string[] args) {
        var info = new ProcessStartInfo("mono") {
            WorkingDirectory = Path.Combine(Root, "stubs"),
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        info.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/WrcRecomp.exe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // Keeps all launcher data inside the test folder, so tests never share state through a
        // common data directory.
        info.Environment["RECOMPLAUNCHER_DATA"] = Data;
        using var process = Process.Start(info)!;
        // Stderr drains asynchronously while stdout is read, since reading one pipe to the end
        // first could stall once the other fills; output is stdout followed by stderr.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // A disc image made with genisoimage: SYSTEM.CNF, when given, and a small ELF for 32-bit MIPS.
    string Disc(string systemCnf) {
        string files = Path.Combine(work, "files"), iso = Path.Combine(work, "my disc.iso");
        Directory.CreateDirectory(files);
        // Passing null leaves SYSTEM.CNF out, giving a disc the launcher reports as not a PS2
        // disc.
        if (systemCnf != null) File.WriteAllText(Path.Combine(files, "SYSTEM.CNF"), systemCnf);
        var elf = new byte[52];
        new byte[] { 0x7f, (byte)'E', (byte)'L', (byte)'F', 1, 1, 1 }.CopyTo(elf, 0);
        elf[16] = 2; elf[18] = 8;
        File.WriteAllBytes(Path.Combine(files, "SLES_500.01"), elf);
        using (var genisoimage = Process.Start("genisoimage", new[] { "-quiet", "-V", "WRC_DISC", "-o", iso, files }))
            genisoimage.WaitForExit();
        return iso;
    }
    /// <summary>
    /// The default SYSTEM.CNF boots SLES_500.01 with CRLF line ends; tests expect that name in
    /// inspect and runner output.
    /// </summary>
    string Disc() => Disc("BOOT2 = cdrom0:\\SLES_500.01;1\r\nVER = 1.00\r\n");

    [Fact]
    public void VersionAndHelpPrintAndExitZero() {
        Assert.Equal((0, "WRC: Rally Evolved Recomp 0.2.4\n"), Run("--version"));
        var help = Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("[--render-scale 1..4]", help.Output);
    }

    [Fact]
    public void BadArgumentsExitTwo() {
        string disc = Disc(), text = Path.Combine(work, "disc.txt");
        File.WriteAllText(text, "");
        // Covers an empty --data-dir value treated as missing, a second positional disc, a missing
        // file, an empty text file and --direct mixed with --prepare.
        foreach (var (args, message) in new[] {
            (new[] { "--bogus" }, "Unknown argument --bogus"),
            (new[] { disc, "--disc" }, "Missing value for --disc"),
            (new[] { "--data-dir", "", disc }, "Missing value for --data-dir"),
            (new[] { disc, disc }, "Unknown argument " + disc),
            (new[] { Path.Combine(work, "none.iso") }, "Choose a readable retail PS2 DVD ISO."),
            (new[] { text }, "Choose a readable retail PS2 DVD ISO."),
            (new[] { "--direct", "--prepare", disc }, "--direct is a play option.") })
            Assert.Equal((2, message + "\n"), Run(args));
    }

    [Fact]
    public void DirectBeforePrepareExitsThreeWithSupportUnpacked() {
        // Fails before running but still unpacks exactly one support folder holding the scripts
        // and one source zip.
        Assert.Equal((3, "Run --prepare with this disc before using --direct.\n"), Run("--direct", Disc()));
        string support = Directory.GetDirectories(Path.Combine(Data, "support")).Single();
        Assert.True(File.Exists(Path.Combine(support, "scripts/Run-Windows.ps1")));
        Assert.True(File.Exists(Path.Combine(support, "scripts/Run-PreparedWindows.py")));
        Assert.Single(Directory.GetFiles(Path.Combine(support, "sources"), "*.zip"));
    }

    [Fact]
    public void InspectPrintsLabelAndBootFileAndRemembersNothing() {
        Assert.Equal((0, "Volume: WRC_DISC\nBoot file: SLES_500.01\n"), Run("--inspect-disc", Disc()));
        // disc.txt is where prepare and play remember the last disc, so inspect leaves it absent.
        Assert.False(File.Exists(Path.Combine(Data, "disc.txt")));
    }

    [Fact]
    public void InspectOfDiscWithoutSystemCnfExitsThree() {
        var result = Run("--inspect-disc", Disc(null));
        Assert.Equal(3, result.Code);
        Assert.Contains("is not a PS2 disc", result.Output);
    }

    [Fact]
    public void PrepareBuildsRunnerAndRemembersDisc() {
        string disc = Disc(), setup = Path.Combine(work, "setup");
        Assert.Equal(0, Run("--prepare", "--setup-dir", setup, disc).Code);
        Assert.True(File.Exists(Path.Combine(setup, "portable/python/python.exe")));
        Assert.True(File.Exists(Path.Combine(setup, "runner.py")));
        Assert.Equal(disc, File.ReadAllText(Path.Combine(Data, "disc.txt")));
    }

    [Fact]
    public void DirectRunsPreparedRunnerWithSettings() {
        string disc = Disc();
        Assert.Equal(0, Run("--prepare", disc).Code);
        // The runner echoes its arguments one per line in a fixed order, not command-line order;
        // --no-save leaves out --save-dir.
        Assert.Equal((0, "Runner built from SLES_500.01\n--disc " + disc + "\n--widescreen\n--render-scale 2\n--window-size 1280x720\n"),
            Run("--direct", "--widescreen", "--window-size", "1280x720", "--render-scale", "2", "--no-save", disc));
    }

    [Fact]
    public void BadRenderScaleFailsThroughPlayAndDirect() {
        string disc = Disc();
        // Play accepts 5 at parse time and fails later with 3, while --direct rejects it up front
        // with 2.
        var play = Run("--render-scale", "5", disc);
        Assert.Equal(3, play.Code);
        Assert.Contains("-RenderScale takes 1 to 4, not 5", play.Output);
        Assert.Equal(2, Run("--direct", "--render-scale", "5", disc).Code);
    }

    [Fact]
    public void PlayPreparesAndRunsRunner() {
        string disc = Disc();
        var result = Run("--fullscreen", "--frame-limit", "30", disc);
        Assert.Equal(0, result.Code);
        // EndsWith because play prints preparation output before the runner's; without --no-save
        // the save folder under the data directory is passed.
        Assert.EndsWith("Runner built from SLES_500.01\n--disc " + disc + "\n--save-dir " + Path.Combine(Data, "saves") +
            "\n--fullscreen\n--frame-limit 30\n", result.Output);
        Assert.Equal(disc, File.ReadAllText(Path.Combine(Data, "disc.txt")));
    }
}
