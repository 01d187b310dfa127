/*
 * Reads the command line, unpacks the support scripts embedded in the assembly into a per-build
 * folder under the data directory, and starts one child process. Normally that child is Windows
 * PowerShell running Run-Windows.ps1. With --direct it is a portable Python that an earlier
 * --prepare left behind. Main answers --version and --help and otherwise hands off to Run, which
 * resolves the directories, may ask for the ISO in a file dialog, and calls InstallSupport before
 * building the argument list. RunProcess quotes every argument with Quote and waits for the child
 * to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
[assembly: AssemblyVersion("0.2.4.0")]
/// <summary>Small source launcher with native argument quoting.</summary>
internal static class WrcRecomp {
    internal const string Version = "0.2.4";
    /// <summary>
    /// Only a file name: Run looks for it in the extracted sources folder and passes that path as
    /// -BackendArchive.
    /// </summary>
    private const string Backend =
        "ps2-native-recomp-157e1781de61c1b338986a8f6350024838c048f1.zip";
    private const string Help =
        "WRC: Rally Evolved Recomp\n\n" +
        "WrcRecomp.exe [--disc PATH] [--data-dir PATH] [--setup-dir PATH]\n" +
        "              [--prepare | --inspect-disc | --direct]\n" +
        "              [--fullscreen | --windowed] [--widescreen]\n" +
        "              [--window-size WIDTHxHEIGHT] [--render-scale 1..4]\n" +
        "              [--frame-limit N] [--headless] [--no-save]\n\n" +
        "Choose a retail PlayStation 2 ISO. The launcher builds the runner locally.\n" +
        "Use --version to print the launcher version.";

    [STAThread]
    private static int Main(string[] args) {
        // These flags only count when given alone; mixed with other arguments they reach Run,
        // which rejects them as unknown and exits with 2.
        if (args.Length == 1 && args[0] == "--version") {
            Console.WriteLine("WRC: Rally Evolved Recomp " + Version);
            return 0;
        }
        if (args.Length == 1 && args[0] == "--help") {
            Console.WriteLine(Help);
            return 0;
        }
        // Argument errors exit with 2, and file, permission and process-start failures exit with
        // 3. Any other exception is not caught here.
        try {
            return Run(args);
        } catch (ArgumentException e) {
            Console.Error.WriteLine(e.Message);
            return 2;
        } catch (IOException e) {
            Console.Error.WriteLine(e.Message);
            return 3;
        } catch (UnauthorizedAccessException e) {
            Console.Error.WriteLine(e.Message);
            return 3;
        } catch (Win32Exception e) {
            Console.Error.WriteLine(e.Message);
            return 3;
        }
    }

    private static int Run(string[] args) {
        string disc = null;
        // The environment variable sets the default data directory and --data-dir overrides it; an
        // empty value counts as unset below.
        string data = Environment.GetEnvironmentVariable(
            "RECOMPLAUNCHER_DATA");
        string setup = null;
        string mode = "Play";
        bool direct = false, fullscreen = false;
        var passthrough = new List<string>();
        for (int i=0; i<args.Length; ++i) {
            switch(args[i]){
                case "--disc": disc=Value(args,ref i); break;
                case "--data-dir": data=Value(args,ref i); break;
                case "--setup-dir": setup=Value(args,ref i); break;
                case "--prepare": mode="Prepare"; break;
                case "--inspect-disc": mode="Inspect"; break;
                case "--direct": direct=true; break;
                case "--fullscreen": fullscreen=true; break;
                case "--windowed": fullscreen=false; break;
                case "--widescreen": passthrough.Add("-Widescreen"); break;
                case "--no-save": passthrough.Add("-NoSave"); break;
                case "--headless": passthrough.Add("-Headless"); break;
                case "--frame-limit":
                    AddOption(passthrough,"-FrameLimit", Value(args,ref i));
                    break;
                case "--render-scale":
                    AddOption(passthrough,"-RenderScale", Value(args,ref i));
                    break;
                case "--window-size":
                    AddOption(passthrough,"-WindowSize", Value(args,ref i));
                    break;
                // A bare argument is taken as the disc path, and only once: a second one, or one
                // after --disc, throws. A later --disc still replaces it.
                default:
                    if (args[i].StartsWith("-", StringComparison.Ordinal) ||
                        disc!=null)
                        throw new ArgumentException("Unknown argument "+args[i]);
                    disc=args[i]; break;
            }
        }
        // With nothing given, data is WrcRecompData beside the executable and setup is
        // data\cache\setup. Both are made absolute because children run with data as their working
        // directory.
        data = Path.GetFullPath(String.IsNullOrEmpty(data) ?
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "WrcRecompData") : data);
        setup = Path.GetFullPath(String.IsNullOrEmpty(setup) ?
            Path.Combine(data,"cache","setup") : setup);
        string selected = Path.Combine(data,"disc.txt");
        // The dialog appears only for a plain play launch with no disc given, and starts at the
        // path saved in disc.txt. Cancelling ends the launch with 0.
        if (disc==null && !direct && mode=="Play") using(var dialog =
                new OpenFileDialog()){
            dialog.Title="Select your WRC: Rally Evolved PS2 disc";
            dialog.Filter="PS2 DVD images (*.iso)|*.iso";
            if(File.Exists(selected))
                dialog.FileName=File.ReadAllText(selected).Trim();
            if(dialog.ShowDialog()!=DialogResult.OK) return 0;
            disc=dialog.FileName;
        }
        // This check runs after the dialog, so a path from either source is tested; the extension
        // test ignores case, so GAME.ISO passes.
        if(disc==null || !File.Exists(disc) ||!String.Equals(
            Path.GetExtension(disc),".iso",StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Choose a readable retail PS2 DVD ISO.");
        if(direct && mode!="Play")
            throw new ArgumentException("--direct is a play option.");
        string support = InstallSupport(data);
        // Direct play skips PowerShell and needs the portable Python from an earlier --prepare
        // with this setup directory. Python's -B stops .pyc writing and -I runs it isolated from
        // user environment settings.
        if(direct) {
            string python = Path.Combine(setup,"portable","python",
                "python.exe");
            if(!File.Exists(python))
                throw new IOException(
                    "Run --prepare with this disc before using --direct.");
            var directArgs = new List<string> {
                "-B","-I",
                Path.Combine(support,"scripts","Run-PreparedWindows.py"),
                "-Disc", Path.GetFullPath(disc), "-DataDirectory", data,
                "-SetupDirectory", setup
            };
            directArgs.AddRange(passthrough);
            // --windowed only clears this flag, so whichever of --fullscreen and --windowed comes
            // last wins.
            if(fullscreen) directArgs.Add("-Fullscreen");
            return RunProcess(python,directArgs,data);
        }
        var commandArgs = new List<string> {
            "-NoProfile", "-ExecutionPolicy", "Bypass",
            "-File", Path.Combine(support,"scripts","Run-Windows.ps1"),
            "-Disc", Path.GetFullPath(disc), "-Mode", mode,
            "-DataDirectory", data, "-SetupDirectory", setup,
            "-BackendArchive", Path.Combine(support,"sources",Backend)
        };
        commandArgs.AddRange(passthrough);
        if(fullscreen) commandArgs.Add("-Fullscreen");
        // Inspect mode leaves the saved disc path alone, as does direct play, which has already
        // returned.
        if(mode!="Inspect")
            File.WriteAllText(selected,Path.GetFullPath(disc),
                Encoding.UTF8);
        // PowerShell is named by full path under the system directory instead of being looked up
        // on PATH.
        string powershell = Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell","v1.0","powershell.exe");
        // Any nonzero PowerShell exit becomes 3, whereas direct play returns Python's own exit
        // code unchanged.
        if(RunProcess(powershell,commandArgs,data)!=0) return 3;
        return 0;
    }
    private static int RunProcess(string program,List<string> command,
                                  string data) {
        var info=new ProcessStartInfo(program) {
            UseShellExecute=false,
            Arguments=String.Join(" ",command.ConvertAll(Quote).ToArray()),
            WorkingDirectory=data
        };
        // Removing PSModulePath lets the child work out its module path from its own defaults
        // instead of inheriting the launcher's.
        info.EnvironmentVariables.Remove("PSModulePath");
        // The launcher blocks with no timeout until the child exits.
        using(var process=Process.Start(info)){ process.WaitForExit(); return
            process.ExitCode; }
    }
    private static string Value(string[] args,ref int index) {
        // A value must exist, not be blank and not start with "--"; one dash is allowed, so "-1"
        // passes. "--disc --prepare" throws "Missing value for --disc", since args[index-1] is the
        // option.
        if(++index==args.Length || String.IsNullOrWhiteSpace(args[index]) ||
           args[index].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException("Missing value for "+args[index-1]);
        return args[index];
    }
    private static void AddOption(List<string> args,string name,string value) {
        args.Add(name); args.Add(value);
    }
    private static string InstallSupport(string data) {
        // Extract into a temporary directory, then publish one version by renaming it.
        var assembly=Assembly.GetExecutingAssembly();
        // The folder name joins the version with this module's build id, so each build unpacks
        // once; an existing folder is reused without checking it.
        string directory=Path.Combine(data,"support",
            Version+"-"+assembly.ManifestModule.ModuleVersionId.ToString("N"));
        if(Directory.Exists(directory)) return directory;
        // A random suffix keeps launchers running at the same time from writing into the same work
        // folder.
        string work=directory+"."+Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(work);
        try {
            foreach(string name in assembly.GetManifestResourceNames())
                if(name.StartsWith("support/",StringComparison.Ordinal)) {
                    string output=Path.GetFullPath(Path.Combine(work,
                        name.Substring("support/".Length)));
                    // Each resolved path must stay under the work folder, so a name like
                    // "support/../x" is refused.
                    if(!output.StartsWith(work+Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Invalid launcher resource path.");
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using(var resource=assembly.GetManifestResourceStream(name))
                    using(var file=File.Create(output))
                        resource.CopyTo(file);
                }
            // If another launcher published first, the move fails and that copy is used. The
            // finally block then removes the unused work folder.
            try { Directory.Move(work,directory); } catch (IOException) {
                if(!Directory.Exists(directory)) throw;
            }
        } finally { if(Directory.Exists(work)) Directory.Delete(work,true); }
        return directory;
    }
    /// <summary>
    /// Follows Windows argument parsing: backslashes are literal unless a quote follows. Before a
    /// quote they are doubled plus one, and at the end they are doubled. For example, a\"b becomes
    /// "a\\\"b", C:\dir\ becomes "C:\dir\\", and an empty value becomes "".
    /// </summary>
    private static string Quote(string value) {
        var output=new StringBuilder("\"");
        int slashes=0;
        foreach(char c in value) {
            if(c=='\\') slashes++;
            else if(c=='"') {
                output.Append('\\',slashes*2+1); output.Append('"'); slashes=0;
            } else { output.Append('\\',slashes); output.Append(c); slashes=0; }
        }
        output.Append('\\',slashes*2); return output.Append('"').ToString();
    }
}
