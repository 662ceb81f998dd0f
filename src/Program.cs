using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

// PDF/Image/Video thumbnail helper per myDrive Explorer.
//
// Modalità esecuzione (--watch):
//   Scansiona <queue dir> per i file *.tsv e li processa uno alla volta.
//   Per ognuno:
//     - Legge ogni riga:  tipo \t src \t dst   (tipo = pdf, img oppure vid)
//     Se la riga è vecchio formato (2 o 3 campi senza tipo), assume tipo 'pdf'.
//     Renderizza con le API giuste per quel tipo, scrive JPEG.
//     Al termine elimina il file. Dopo 5 secondi senza job il processo termina.
//
// Uso:
//   pdf_thumb_helper.exe --watch %TEMP%\mydrive-pdf-queue      ← daemon
class Program
{
    static async Task<int> Main(string[] args)
    {
        // Forza console UTF-8
        var utf8NoBom = new UTF8Encoding(false);
        // UTF-8 with no BOM keeps the first output line starting with "OK" or "FAIL". AutoFlush
        // sends each result line out as soon as it is written.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8NoBom) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8NoBom) { AutoFlush = true });

        if (args.Length == 2 && args[0] == "--watch")
        {
            return await WatchLoopAsync(args[1]);
        }

        // ──────── Modalità one-shot (compat con primo design) ────────
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Uso: pdf_thumb_helper.exe <src.pdf> <dst.jpg> <size>");
            Console.Error.WriteLine("     pdf_thumb_helper.exe --watch <queue_dir>");
            return 2;
        }
        var src = args[0];
        var dst = args[1];
        int sz;
        // An unparsable size or a size under 16 falls back to 200.
        if (!int.TryParse(args[2], out sz) || sz < 16) sz = 200;

        if (IsCloudPlaceholder(src))
        {
            Console.Error.WriteLine("cloud-only: file non disponibile localmente");
            return 1;
        }
        try
        {
            var t = Task.Run(async () => await RenderOneAsync(src, dst, sz));
            // Wait blocks this thread. On timeout the render keeps running until the process
            // exits.
            if (!t.Wait(12000))
            {
                Console.Error.WriteLine("timeout-12s");
                return 1;
            }
            // Exit codes are 0 for success, 1 for a failed render and 2 for bad usage.
            return t.Result ? 0 : 1;
        }
        catch (Exception ex)
        {
            // t.Result wraps render failures in AggregateException, so the inner message is the
            // one shown.
            var inner = ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
            Console.Error.WriteLine(inner.Message.Replace('\n', ' '));
            return 1;
        }
    }

    // ============================================================
    // Watch loop: daemon persistente che processa file *.tsv in coda
    // ============================================================
    internal static async Task<int> WatchLoopAsync(string dir)
    {
        if (!Directory.Exists(dir))
        {
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { Console.Error.WriteLine("watch: impossibile creare dir: " + ex.Message); return 1; }
        }

        // Riprende job rimasti a metà dopo un crash del precedente daemon:
        // rinomina i residui "*.tsv.processing" orfani a "*.tsv" così il loop
        // qui sotto li rileva come nuovi job e ri-genera solo gli item mancanti.
        foreach (var stuck in Directory.GetFiles(dir, "*.tsv.processing"))
        {
            var orig = stuck.Substring(0, stuck.Length - ".processing".Length);
            // With overwrite false, a new job with the same name is never clobbered. On a
            // collision the file stays as ".processing" and the "*.tsv" scan will not pick it up.
            try { File.Move(stuck, orig, overwrite: false); } catch { /* collisione: lasciato in coda */ }
        }

        // Idle exit: dopo IDLE_MS senza nuovi job il processo si chiude da solo.
        const int IDLE_MS = 5000;
        var idleStart = DateTime.UtcNow;

        while ((DateTime.UtcNow - idleStart).TotalMilliseconds < IDLE_MS)
        {
            // Prendi tutti i file .tsv in coda.
            string[] jobs = Directory.GetFiles(dir, "*.tsv").OrderBy(File.GetCreationTimeUtc).ToArray();

            if (jobs.Length == 0)
            {
                await Task.Delay(300);
                continue;
            }

            foreach (var jobFile in jobs)
            {
                string processing = jobFile + ".processing";
                try
                {
                    // Renaming claims the job. If another instance moved it first, the move throws
                    // and this instance skips the file.
                    File.Move(jobFile, processing, overwrite: false);
                }
                catch
                {
                    continue; // file già preso da altra istanza, skip
                }

                // Job files are handled one at a time, oldest first. Only lines within a job run
                // in parallel.
                await ProcessJobAsync(processing);
            }

            // C'e' lavoro: resetta il timer idle.
            // Idle counts from the end of the batch, so jobs queued during it are picked up.
            idleStart = DateTime.UtcNow;
        }

        return 0;
    }

    internal static async Task ProcessJobAsync(string jobFile)
    {
        string[] lines;
        try
        {
            lines = await File.ReadAllLinesAsync(jobFile, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("watch: lettura " + jobFile + ": " + ex.Message);
            return;
        }

        // MULTITHREADING RENDER: fino a 4 thumbnail in parallelo per job.
        var sem = new SemaphoreSlim(4, 4);
        // Select with an async lambda is lazy, so ToList starts every line's task at once. The
        // semaphore then lets at most 4 render at the same time. Lines with no tab are dropped.
        var workers = lines
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && l.Contains('\t'))
            .Select(async line =>
            {
                await sem.WaitAsync();
                try { await ProcessLineAsync(line); }
                finally { sem.Release(); }
            })
            .ToList();
        await Task.WhenAll(workers);

        // The job file is deleted only after every line has finished. A crash before this leaves
        // the ".processing" file, which the startup sweep puts back in the queue.
        try { File.Delete(jobFile); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("watch: eliminazione " + jobFile + ": " + ex.Message);
        }
    }

    internal static async Task ProcessLineAsync(string line)
    {
        // The line was already trimmed, so empty trailing fields (trailing tabs) are gone.
        var parts = line.Split('\t');
        if (parts.Length < 2) return;

        int sz = 200;
        var ffmpegPath = "";

        // Detect tipo: 'pdf', 'img', 'vid' come prima colonna se noto
        string ty;
        bool typed = parts[0] == "pdf" || parts[0] == "img" || parts[0] == "vid";

        string src;
        string dst;

        if (typed)
        {
            // nuovo formato: tipo \t src \t dst \t [sz] \t [ffmpegPath]
            if (parts.Length < 3) return;
            ty = parts[0];
            src = parts[1];
            dst = parts[2];
            if (parts.Length > 3 && int.TryParse(parts[3], out var n)) sz = n;
            // ffmpegPath serve a video e immagini
            if ((ty == "vid" || ty == "img") && parts.Length > 4) ffmpegPath = parts[4];
        }
        else
        {
            // vecchio formato: solo 2 o 3 campi, sempre tipo 'pdf'
            ty = "pdf";
            src = parts[0];
            dst = parts[1];
            if (parts.Length > 2 && int.TryParse(parts[2], out var n)) sz = n;
        }

        // skip se già esiste (idempotente per ri-bombardamenti successivi)
        try
        {
            // A non-empty destination counts as already done and is reported OK without rendering.
            // This is what makes a requeued job redo only the missing items. A zero-length file is
            // rendered again.
            if (File.Exists(dst) && new FileInfo(dst).Length > 0)
            {
                Console.Out.WriteLine("OK\t" + dst);
                return;
            }
        }
        catch { }

        // Cloud-only skip per PDF e immagini (non per i video).
        if (ty != "vid" && IsCloudPlaceholder(src))
        {
            Console.Out.WriteLine("FAIL\t" + dst + "\tcloud-only");
            return;
        }

        try
        {
            // Dispatcher per tipo
            string reason = null;
            bool ok;
            // These outer limits (25, 35 and 12 seconds) sit above the inner ffmpeg waits (20 and
            // 30), so ffmpeg is normally killed first. WaitAsync stops waiting but does not stop
            // the render task.
            if (ty == "img")
            {
                (ok, reason) = await Task.Run(async () => await RenderImageAsync(src, dst, sz, ffmpegPath))
                    .WaitAsync(TimeSpan.FromSeconds(25));
            }
            else if (ty == "vid")
            {
                ok = await Task.Run(async () => await RenderVideoAsync(src, dst, ffmpegPath))
                    .WaitAsync(TimeSpan.FromSeconds(35));
            }
            else
            {
                ok = await Task.Run(async () => await RenderOneAsync(src, dst, sz))
                    .WaitAsync(TimeSpan.FromSeconds(12));
            }

            // Video and PDF renders give no reason, so their failures read "render-empty".
            Console.Out.WriteLine(ok ? "OK\t" + dst : "FAIL\t" + dst + "\t" + (reason ?? "render-empty"));
        }
        catch (TimeoutException)
        {
            Console.Out.WriteLine("FAIL\t" + dst + "\ttimeout");
        }
        catch (Exception ex)
        {
            var inner = ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
            Console.Out.WriteLine("FAIL\t" + dst + "\t" + inner.Message.Replace('\n', ' '));
        }
    }

    // ============================================================
    // IMAGE RENDER: ritorna (ok, reason).
    // 1. ffmpeg diretto sul sorgente 2. se fallisce → decode WinRT nativo → resize → JPEG
    // ============================================================
    internal static async Task<(bool ok, string reason)> RenderImageAsync(string src, string dst, int sz, string ffmpegPath = "")
    {
        // PASSO A — tentativo ffmpeg DIRETTO sul sorgente, PRIMA del decode WinRT.
        string ffReason = null;
        if (!string.IsNullOrEmpty(ffmpegPath) && File.Exists(ffmpegPath))
        {
            var ffDir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(ffDir)) Directory.CreateDirectory(ffDir);
            var ffpsi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList quotes each path, so spaces need no escaping. Scale width is sz and
            // height is an even value that keeps the ratio (1920x1080 at 200 gives 200 wide, about
            // 112 high). -y overwrites an existing, possibly empty, destination.
            foreach (var arg in new[] { "-y", "-i", src, "-vf", "scale=" + sz + ":-2:force_original_aspect_ratio=decrease", "-q:v", "5", dst })
                ffpsi.ArgumentList.Add(arg);
            try
            {
                using (var ffproc = Process.Start(ffpsi))
                {
                    // Stderr is read before waiting so that ffmpeg never stalls on a full stderr
                    // pipe while this side waits for it to exit.
                    var stderrTask = ffproc.StandardError.ReadToEndAsync();
                    try
                    {
                        await ffproc.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
                    }
                    catch (TimeoutException)
                    {
                        try { ffproc.Kill(entireProcessTree: true); } catch { }
                        ffReason = "ffmpeg-timeout";
                        // Rethrowing sends the timeout to the outer catch, which keeps the
                        // "ffmpeg-timeout" reason, so the WinRT fallback still runs instead of the
                        // caller seeing a timeout.
                        throw;
                    }
                    if (ffproc.ExitCode == 0 && File.Exists(dst) && new FileInfo(dst).Length > 0)
                        return (true, null);
                    string stderr = (await stderrTask).Trim();
                    // Tail dello stderr (l'errore ffmpeg è alla fine): preserva la causa reale per la diagnosi
                    var detail = stderr.Length > 120 ? stderr.Substring(stderr.Length - 120) : stderr;
                    ffReason = "ffmpeg-exit" + ffproc.ExitCode + ":" + detail.Replace('\n', ' ').Replace('\r', ' ');
                }
            }
            catch (Exception ex)
            {
                // A null reason here means Process.Start or the stream setup threw, not a timeout.
                if (ffReason == null) ffReason = "ffmpeg-start:" + ex.GetType().Name;
            }
        }
        else
        {
            // PATH NON PASSATO o non trovato: tracciato esplicitamente nel reason.
            ffReason = string.IsNullOrEmpty(ffmpegPath) ? "ffmpeg-not-passed" : "ffmpeg-path-not-found";
        }

        // PASSO B — fallback: decode WinRT nativo (ffmpeg non disponibile/fallito).
        byte[] inputBytes;
        try { inputBytes = File.ReadAllBytes(src); }
        catch (Exception ex) { return (false, "read-src:" + ex.GetType().Name); }

        using (var inStream = new InMemoryRandomAccessStream())
        {
            // ===== NATIVE WinRT decode =====
            var dw = new DataWriter(inStream.GetOutputStreamAt(0));
            dw.WriteBytes(inputBytes);
            await dw.StoreAsync();
            // Detaching before Dispose keeps disposal of the writer from closing inStream, which
            // the decoder still reads.
            dw.DetachStream();
            dw.Dispose();

            inStream.Seek(0);
            BitmapDecoder decoder;
            try
            {
                decoder = await BitmapDecoder.CreateAsync(inStream);
            }
            catch (Exception ex) { return (false, $"[{ffReason}] decode:{ex.GetType().Name}:0x{ex.HResult:X8}:{ex.Message}"); }

            // ===== Resize con InterpolationMode Fant =====
            // The size after the EXIF orientation, which GetPixelDataAsync applies before the transform.
            uint ow = decoder.OrientedPixelWidth;
            uint oh = decoder.OrientedPixelHeight;
            if (ow == 0 || oh == 0) return (false, "zero-dimensions");

            uint tw, th;
            // The longer side becomes sz and the other side keeps the ratio. For example,
            // 4000x3000 at 200 gives 200x150, and 3000x4000 gives 150x200. Max(1) keeps 10000x10
            // at 200x1 instead of 0.
            if (ow >= oh) { tw = (uint)sz; th = Math.Max(1u, (uint)Math.Round(oh * (double)sz / ow)); }
            else { th = (uint)sz; tw = Math.Max(1u, (uint)Math.Round(ow * (double)sz / oh)); }
            var transform = new BitmapTransform
            {
                ScaledWidth = tw,
                ScaledHeight = th,
                InterpolationMode = BitmapInterpolationMode.Fant
            };

            // ===== Pixel data =====
            PixelDataProvider pixels;
            try
            {
                // The format and alpha mode here must match those passed to SetPixelData below,
                // and tw/th must match the transform.
                pixels = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Rgba8,
                    BitmapAlphaMode.Premultiplied,
                    transform,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.ColorManageToSRgb);
            }
            catch (Exception exPix) { return (false, $"[{ffReason}] pixeldata:{exPix.GetType().Name}:0x{exPix.HResult:X8}:{exPix.Message}"); }

            var pixBytes = pixels.DetachPixelData();
            if (pixBytes == null || pixBytes.Length == 0) return (false, "empty-pixels");

            // ===== Encode JPEG =====
            using (var outStream = new InMemoryRandomAccessStream())
            {
                var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outStream);
                enc.SetPixelData(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Premultiplied,
                                 tw, th, 96.0, 96.0, pixBytes);
                await enc.FlushAsync();

                if (outStream.Size == 0) return (false, "empty-jpeg-stream");

                // ===== Write to file =====
                var outR = new DataReader(outStream.GetInputStreamAt(0));
                await outR.LoadAsync((uint)outStream.Size);
                var bytes = new byte[outStream.Size];
                outR.ReadBytes(bytes);

                var dirOut = Path.GetDirectoryName(dst);
                if (!string.IsNullOrEmpty(dirOut)) Directory.CreateDirectory(dirOut);
                File.WriteAllBytes(dst, bytes);

                return (true, null);
            }
        }
    }

    // ============================================================
    // VIDEO PREVIEW (ffmpeg path is passed explicitly)
    // ============================================================
    internal static async Task<bool> RenderVideoAsync(string src, string dst, string ffmpegPath)
    {
        // Without a usable ffmpeg path the video fails with no reason of its own.
        if (string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath)) return false;
        var dirOut = Path.GetDirectoryName(dst);
        if (!string.IsNullOrEmpty(dirOut)) Directory.CreateDirectory(dirOut);
        // -vframes 1 singolo frame
        // -vf scale=200:-2 con rapporto auto
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Width is fixed at 200 whatever size the job line asked for. -vframes 1 writes a single
        // frame.
        foreach (var arg in new[] { "-y", "-i", src, "-vframes", "1", "-vf", "scale=200:-2:force_original_aspect_ratio=decrease", "-q:v", "5", dst })
            psi.ArgumentList.Add(arg);
        try
        {
            using (var proc = Process.Start(psi))
            {
                var stderrTask = proc.StandardError.ReadToEndAsync();
                try
                {
                    await proc.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException)
                {
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return false;
                }
                return proc.ExitCode == 0 && File.Exists(dst) && new FileInfo(dst).Length > 0;
            }
        }
        catch { return false; }
    }


    // ============================================================
    // PDF RENDER: prima pagina → JPEG
    // ============================================================
    internal static async Task<bool> RenderOneAsync(string src, string dst, int sz)
    {
        // leggi PDF dallo src
        var inputBytes = File.ReadAllBytes(src);
        using (var inStream = new InMemoryRandomAccessStream())
        {
            var dw = new DataWriter(inStream.GetOutputStreamAt(0));
            dw.WriteBytes(inputBytes);
            await dw.StoreAsync();
            dw.DetachStream();
            dw.Dispose();
            inStream.Seek(0);

            var pdf = await PdfDocument.LoadFromStreamAsync(inStream);
            if (pdf.PageCount == 0) return false;
            using (var page = pdf.GetPage(0))
            {
                // These sizes are used only when the page reports a non-positive size, which keeps
                // the division below from using zero.
                double W = page.Size.Width > 0 ? page.Size.Width : 595;
                double H = page.Size.Height > 0 ? page.Size.Height : 842;
                uint w = (uint)sz;
                // Width is always sz and height follows the page ratio. For example, a 612x792
                // page at 200 gives 200x259, and 842x595 gives 200x141.
                uint h = (uint)Math.Max(1, (int)Math.Round(H * sz / W));
                using (var rndOut = new InMemoryRandomAccessStream())
                {
                    await page.RenderToStreamAsync(rndOut, new PdfPageRenderOptions
                    {
                        DestinationWidth = w,
                        DestinationHeight = h,
                    });
                    rndOut.Seek(0);

                    var decoder = await BitmapDecoder.CreateAsync(rndOut);
                    // The JPEG encoder has no alpha channel, so the premultiplied alpha is not
                    // kept in the output.
                    var sb = await decoder.GetSoftwareBitmapAsync(
                        BitmapPixelFormat.Rgba8, BitmapAlphaMode.Premultiplied);

                    using (var outStream = new InMemoryRandomAccessStream())
                    {
                        var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outStream);
                        enc.SetSoftwareBitmap(sb);
                        await enc.FlushAsync();
                        if (outStream.Size == 0) return false;
                        var outR = new DataReader(outStream.GetInputStreamAt(0));
                        await outR.LoadAsync((uint)outStream.Size);
                        var bytes = new byte[outStream.Size];
                        outR.ReadBytes(bytes);
                        var dirOut = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(dirOut)) Directory.CreateDirectory(dirOut);
                        File.WriteAllBytes(dst, bytes);
                        return true;
                    }
                }
            }
        }
    }

    // ============================================================
    // Utility
    // ============================================================
    internal static bool IsCloudPlaceholder(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            const uint FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;
            const uint FILE_ATTRIBUTE_OFFLINE = 0x00001000;
            // Either flag means the content is not on disk and reading it could trigger a
            // download. Errors such as a missing path return false, leaving the render to report
            // its own failure.
            return (attrs & (FileAttributes)(FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS | FILE_ATTRIBUTE_OFFLINE)) != 0;
        }
        catch { return false; }
    }
}
