using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// Each test runs the built pdf_thumb_helper in its own process, as the file explorer does, on
// inputs that the test makes itself. ffmpeg is Debian's: a missing one fails the tests.
public class HelperTests : IDisposable
{
    const string Ffmpeg = "/usr/bin/ffmpeg";
    static readonly string Helper = typeof(HelperTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Helper").Value;
    readonly string dir = Directory.CreateTempSubdirectory("thumb-tests-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // ──────── one-shot ────────

    [Fact]
    public void OneShotRendersPageOneAtTheGivenWidth()
    {
        // Relative paths, as a user types them in the folder of the PDF.
        var (code, _, err) = Run(Path.GetFileName(MakePdf(612, 792)), "page.jpg", "150");
        Assert.True(code == 0, err);
        Assert.Equal((150, 194), JpegSize(Path.Combine(dir, "page.jpg")));
    }

    [Fact]
    public void OneShotWithTooFewArgumentsIsBadUsage()
    {
        Assert.Equal(2, Run("in.pdf", "page.jpg").code);
    }

    [Fact]
    public void OneShotOnANonPdfFailsWithTheReasonOnStderr()
    {
        var (code, _, err) = Run(Write("note.pdf", "just text"), Out("note.jpg"), "150");
        Assert.Equal(1, code);
        Assert.NotEmpty(err.Trim());
        Assert.False(File.Exists(Out("note.jpg")));
    }

    // ──────── --watch ────────

    [Fact]
    public void WatchRendersPdfAndOldFormatLinesThenDeletesTheJobAndExitsWhenIdle()
    {
        var pdf = MakePdf(842, 595);
        var lines = Watch("job.tsv",
            $"pdf\t{pdf}\t{Out("typed.jpg")}\t120",
            $"{pdf}\t{Out("two-fields.jpg")}",
            $"{pdf}\t{Out("three-fields.jpg")}\t100");
        Assert.Equal(new[] { "OK\t" + Out("three-fields.jpg"), "OK\t" + Out("two-fields.jpg"), "OK\t" + Out("typed.jpg") }, lines);
        Assert.Equal((120, 85), JpegSize(Out("typed.jpg")));
        Assert.Equal((200, 141), JpegSize(Out("two-fields.jpg")));
        Assert.Equal((100, 71), JpegSize(Out("three-fields.jpg")));
    }

    [Fact]
    public void WatchRequeuesALeftoverJobAndRendersOnlyItsMissingItems()
    {
        var pdf = MakePdf(612, 792);
        var done = Write("done.jpg", "rendered before the crash");
        var lines = Watch("crashed.tsv.processing",
            $"pdf\t{pdf}\t{done}\t120",
            $"pdf\t{pdf}\t{Out("missing.jpg")}\t120");
        Assert.Equal(new[] { "OK\t" + done, "OK\t" + Out("missing.jpg") }, lines);
        Assert.Equal("rendered before the crash", File.ReadAllText(done));
        Assert.Equal((120, 155), JpegSize(Out("missing.jpg")));
    }

    [Fact]
    public void WatchRendersImageAndVideoLinesThroughFfmpegOrTheNativeDecoder()
    {
        var png = MakeWithFfmpeg("portrait.png", "-f", "lavfi", "-i", "color=c=green:s=240x320", "-frames:v", "1");
        var video = MakeWithFfmpeg("clip.mp4", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10", "-t", "1");
        // Stored 320x240 with EXIF orientation 6, so it is shown a quarter turn clockwise, 240x320.
        var stored = File.ReadAllBytes(MakeWithFfmpeg("stored.jpg", "-f", "lavfi", "-i", "color=c=blue:s=320x240", "-frames:v", "1"));
        var exif = Convert.FromHexString("FFE10022457869660000" + "4D4D002A000000080001" + "011200030000000100060000" + "00000000");
        var sideways = Path.Combine(dir, "sideways.jpg");
        File.WriteAllBytes(sideways, stored[..2].Concat(exif).Concat(stored[2..]).ToArray());
        // An ffmpeg that queues one more job, then takes longer than the 5 s idle time.
        var slow = Write("slow-ffmpeg.sh",
            $"#!/bin/sh\nprintf 'img\\t{png}\\t{Out("late.jpg")}\\t120\\n' > {dir}/queue/late.tsv\nsleep 6\nexec {Ffmpeg} \"$@\"\n");
        File.SetUnixFileMode(slow, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var lines = Watch("media.tsv",
            $"img\t{png}\t{Out("ffmpeg.jpg")}\t120\t{Ffmpeg}",
            $"img\t{png}\t{Out("native.jpg")}\t120",
            $"img\t{Write("broken.png", "not an image")}\t{Out("broken.jpg")}\t120",
            $"vid\t{video}\t{Out("frame.jpg")}\t120\t{Ffmpeg}",
            $"vid\t{video}\t{Out("no-ffmpeg.jpg")}",
            $"img\t{sideways}\t{Out("upright.jpg")}\t80",
            $"vid\t{video}\t{Out("slow.jpg")}\t120\t{slow}");
        // ffmpeg scales the width to size; the native path makes the longer side size.
        Assert.Equal((120, 160), JpegSize(Out("ffmpeg.jpg")));
        Assert.Equal((90, 120), JpegSize(Out("native.jpg")));
        Assert.Equal((60, 80), JpegSize(Out("upright.jpg")));
        // A video frame is always 200 wide.
        Assert.Equal((200, 150), JpegSize(Out("frame.jpg")));
        // The job queued while the batch ran is done before the daemon goes idle.
        Assert.Equal((90, 120), JpegSize(Out("late.jpg")));
        Assert.Equal(8, lines.Length);
        Assert.Contains("OK\t" + Out("ffmpeg.jpg"), lines);
        Assert.Contains("OK\t" + Out("native.jpg"), lines);
        Assert.Contains("OK\t" + Out("frame.jpg"), lines);
        Assert.Contains("FAIL\t" + Out("no-ffmpeg.jpg") + "\trender-empty", lines);
        Assert.StartsWith("FAIL\t" + Out("broken.jpg") + "\t[ffmpeg-not-passed] decode:", lines.Single(l => l.Contains("broken.jpg")));
    }

    // ──────── helpers ────────

    string Out(string name) => Path.Combine(dir, "out", name);

    string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // Drops one job file into a new queue, runs the daemon on it and returns its result lines,
    // sorted, once it has exited by itself after 5 s idle with the queue left empty.
    string[] Watch(string jobName, params string[] jobLines)
    {
        var queue = Directory.CreateDirectory(Path.Combine(dir, "queue")).FullName;
        File.WriteAllLines(Path.Combine(queue, jobName), jobLines);
        var clock = Stopwatch.StartNew();
        var (code, output, err) = Run("--watch", queue);
        Assert.True(code == 0, err);
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(5), "exited before 5 s idle");
        Assert.Empty(Directory.GetFileSystemEntries(queue));
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Order(StringComparer.Ordinal).ToArray();
    }

    (int code, string output, string err) Run(params string[] args) => Start("dotnet", new[] { Helper }.Concat(args));

    string MakeWithFfmpeg(string name, params string[] input)
    {
        var path = Path.Combine(dir, name);
        var (code, _, err) = Start(Ffmpeg, new[] { "-loglevel", "error", "-y" }.Concat(input).Append(path));
        Assert.True(code == 0, err);
        return path;
    }

    (int, string, string) Start(string program, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(program, args)
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (var proc = Process.Start(psi))
        {
            var output = proc.StandardOutput.ReadToEndAsync();
            var err = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(60000))
            {
                proc.Kill(true);
                throw new TimeoutException(program + " still running after 60 s");
            }
            return (proc.ExitCode, output.Result, err.Result);
        }
    }

    // A one-page PDF of the given size in points, with two filled rectangles on it.
    string MakePdf(int width, int height)
    {
        var content = "1 0 0 rg 40 40 200 120 re f 0 0 1 rg 300 300 150 150 re f";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var xref = new StringBuilder($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        for (int i = 0; i < objects.Length; i++)
        {
            xref.Append($"{pdf.Length:D10} 00000 n \n");
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var start = pdf.Length;
        pdf.Append(xref).Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{start}\n%%EOF\n");
        return Write($"page-{width}x{height}.pdf", pdf.ToString());
    }

    // Width and height from the JPEG's frame header.
    static (int, int) JpegSize(string path)
    {
        var b = File.ReadAllBytes(path);
        Assert.True(b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8, path + " is not a JPEG");
        for (int i = 2; i + 8 < b.Length; i += 2 + (b[i + 2] << 8 | b[i + 3]))
        {
            // SOF0 to SOF15 hold the size, but for DHT (C4), JPG (C8) and DAC (CC).
            var marker = b[i + 1];
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        }
        throw new InvalidDataException(path + " has no frame header");
    }
}
