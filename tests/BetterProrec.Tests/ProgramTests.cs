/*
 * Runs the built converter end to end as a child process and checks where converted files land and
 * which codec they carry, using ffprobe on the outputs. Each test instance gets its own temporary
 * root holding app, in and tmp folders. The constructor fills app from the exe's folder, and
 * Dispose deletes the whole root. Every process goes through Exec: Media makes input clips with
 * ffmpeg, Run starts the program and feeds the preset name on standard input, and Codec reads the
 * results back. RestoreSettings can be called again partway through a test to undo edits to the
 * copied settings.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace BetterProrec.Tests;

// Each test copies the built exe with its ffmpeg.csv and config.cfg into a fresh folder and runs
// it under mono as a user would, with the real ffmpeg and a TMPDIR of its own.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Single throws unless exactly one AssemblyMetadata entry has the key "ExeDir", so without it
    /// every test fails when the type is first used.
    /// </summary>
    static readonly string ExeDir = typeof(ProgramTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ExeDir").Value!;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root and no test sees
    /// another's files.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("betterprorec-").FullName;
    string App => Path.Combine(root, "app");
    string In => Path.Combine(root, "in");

    public ProgramTests()
    {
        // The folder must exist before Exec points TMPDIR at it.
        Directory.CreateDirectory(Path.Combine(root, "tmp"));
        RestoreSettings();
    }

    public void Dispose() => Directory.Delete(root, true);

    void RestoreSettings()
    {
        Directory.CreateDirectory(App);
        // Only top-level files are copied, and overwrite is on, so a second call brings back a
        // deleted file or replaces an edited one.
        foreach (var file in Directory.GetFiles(ExeDir))
            File.Copy(file, Path.Combine(App, Path.GetFileName(file)), true);
    }

    (int Exit, string Output) Exec(string file, IEnumerable<string> args, string input = "")
    {
        var info = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // These variables are set for every child, including ffmpeg and ffprobe, not only mono.
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["TMPDIR"] = Path.Combine(root, "tmp");
        using var process = Process.Start(info)!;
        // Both pipes are drained asynchronously before any input is written, so a child that fills
        // one pipe cannot stall while the test waits on it.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing stdin means a read past the supplied lines gets end of input instead of waiting
        // until the timeout.
        process.StandardInput.Close();
        // The limit is two minutes; Kill(true) also ends the child's own children.
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException($"{file} {string.Join(" ", args)}");
        }
        // Stdout and stderr are joined, so text assertions can't tell which stream a message came
        // from.
        return (process.ExitCode, output.Result + errors.Result);
    }

    (int Exit, string Output) Run(string input, params string[] files) =>
        Exec("mono", files.Prepend(Path.Combine(App, "BetterProrec.exe")), input);

    // A one second clip from ffmpeg's test sources; audio only for .mp3 and .wav.
    string Media(string path, params string[] options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The extension check is case sensitive, so "x.WAV" would still get a video stream.
        var video = path.EndsWith(".mp3") || path.EndsWith(".wav")
            ? [] : new[] { "-f", "lavfi", "-i", "testsrc=d=1:s=160x120:r=10" };
        // Both sources run one second and -shortest caps the output at the shorter one.
        var made = Exec("ffmpeg", [.. video, "-f", "lavfi", "-i", "sine=d=1", .. options, "-shortest", path]);
        Assert.Equal(0, made.Exit);
        return path;
    }

    // The codec of the file's first stream, or "" where ffprobe can't read it.
    string Codec(string path) =>
        Exec("ffprobe", ["-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", path])
            .Output.Split('\n')[0].Trim();

    [Fact]
    public void FilesPassedAsArgumentsAreConvertedIntoConvertedBesideThem()
    {
        // The space in the name checks that it passes through as a single argument.
        var first = Media(Path.Combine(In, "my clip.mp4"));
        var second = Media(Path.Combine(In, "second.mov"));
        Assert.Equal(0, Run("prores\n", first, second).Exit);
        Assert.True(File.Exists(first) && File.Exists(second));
        Assert.Equal("prores", Codec(Path.Combine(In, "converted", "my clip.mov")));
        Assert.Equal("prores", Codec(Path.Combine(In, "converted", "second.mov")));
    }

    [Fact]
    public void FolderArgumentTakesItsMediaFromSubfoldersToo()
    {
        Media(Path.Combine(In, "top.avi"));
        Media(Path.Combine(In, "sub", "deep.wav"));
        Media(Path.Combine(In, "upper.MP4"));
        File.WriteAllText(Path.Combine(In, "notes.txt"), "not media");
        Assert.Equal(0, Run("mp3\n", In).Exit);
        Assert.Equal("mp3", Codec(Path.Combine(In, "sub", "converted", "deep.mp3")));
        Assert.Equal("mp3", Codec(Path.Combine(In, "converted", "top.mp3")));
        // Of three media files, only top.mp3 appears here: upper.MP4 is not converted, and
        // notes.txt is skipped.
        Assert.Single(Directory.GetFiles(Path.Combine(In, "converted")));
    }

    [Fact]
    public void WithoutArgumentsItScansItsOwnFolder()
    {
        var (exit, output) = Run("h264\n");
        Assert.Equal(1, exit);
        Assert.Contains("No Videos Detected, Closing...", output);

        Media(Path.Combine(App, "own.wav"));
        Assert.Equal(0, Run("h264\n").Exit);
        Assert.Equal("aac", Codec(Path.Combine(App, "converted", "own.mp4")));
    }

    [Fact]
    public void PromptAsksAgainUntilAPresetNameMatchesExactly()
    {
        var clip = Media(Path.Combine(In, "clip.wav"));
        var (exit, output) = Run("\nMP3\nmp3\n", clip);
        Assert.Equal(0, exit);
        // Three pieces means the message appears exactly twice, for the empty line and for "MP3",
        // so matching is case sensitive.
        Assert.Equal(3, output.Split("Invalid Option, Try Again...").Length);
        Assert.Equal("mp3", Codec(Path.Combine(In, "converted", "clip.mp3")));
    }

    [Fact]
    public void DeleteAfterRunPutsTheResultInPlaceOfTheOriginal()
    {
        File.WriteAllText(Path.Combine(App, "config.cfg"), "DeleteAfterRun=true\nffmpegPath=ffmpeg\n");
        var other = Media(Path.Combine(In, "other.avi"));
        var same = Media(Path.Combine(In, "same.mp4"), "-c:v", "mpeg4");
        Assert.Equal(0, Run("h264\n", other, same).Exit);
        Assert.False(File.Exists(other));
        Assert.Equal("h264", Codec(Path.Combine(In, "other.mp4")));
        // same.mp4 already has the target extension, so its result overwrites it in place.
        Assert.Equal("h264", Codec(same));
        Assert.False(Directory.Exists(Path.Combine(In, "converted")));

        var broken = Path.Combine(In, "broken.mp4");
        File.WriteAllText(broken, "not media");
        Assert.NotEqual(0, Run("h264\n", broken).Exit);
        Assert.Equal("not media", File.ReadAllText(broken));

        var taken = Media(Path.Combine(In, "other.mov"));
        // Converting other.mov would produce other.mp4, which already exists, so the run fails and
        // the source is kept.
        Assert.NotEqual(0, Run("h264\n", taken).Exit);
        Assert.True(File.Exists(taken));
    }

    [Fact]
    public void SettingsComeFromTheCsvAndCfgBesideTheExe()
    {
        var clip = Media(Path.Combine(In, "clip.wav"));
        var csv = Path.Combine(App, "ffmpeg.csv");

        // Fields come in threes: name, arguments, extension. That gives two presets, and the
        // prompt lists their names as "[ copy flac ]".
        File.WriteAllText(csv, "copy,-c copy,mkv,flac,-c:a flac,flac\n");
        var (exit, output) = Run("flac\n", clip);
        Assert.Contains("[ copy flac ]", output);
        Assert.Equal("flac", Codec(Path.Combine(In, "converted", "clip.flac")));

        File.WriteAllText(csv, "copy,-c copy,mkv,flac\n");
        (exit, output) = Run("copy\n", clip);
        Assert.Equal(0, exit);
        // Four fields don't split into threes; the program reports this yet still exits 0.
        Assert.Contains("Formats Length Does Not Equal Arguments Or Extensions Length", output);

        foreach (var missing in new[] { "ffmpeg.csv", "config.cfg" })
        {
            // Restoring first ensures that only one settings file is missing on each pass.
            RestoreSettings();
            File.Delete(Path.Combine(App, missing));
            (exit, output) = Run("mp3\n", clip);
            Assert.Equal(0, exit);
            Assert.Contains("Config Not Found", output);
        }
        Assert.False(File.Exists(Path.Combine(In, "converted", "clip.mp3")));
        Assert.False(File.Exists(Path.Combine(In, "converted", "clip.mkv")));
    }
}
