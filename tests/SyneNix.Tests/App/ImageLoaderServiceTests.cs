/*
 * Tests an image loader against a small HTTP server on the loopback address. A first load goes
 * over the network and lands in a disk cache, which a new loader instance then reads without the
 * server. A text body gives a failed result and leaves nothing cached. Five concurrent requests
 * for one URL make a single server hit, yet each is decoded to its own width. Each test gets its
 * own temporary cache directory, which Dispose removes. PictureServer counts requests with
 * Interlocked and reads the count with Volatile; that count is how the tests prove download
 * sharing and cache reuse.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using SyneNix.App.Services.Images;

namespace SyneNix.Tests.App;

public sealed class ImageLoaderServiceTests : IDisposable
{
    // A 4 × 2 PNG. The headless stub drawing would report 1 × 1 for it; Skia reports the real size.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAYAAAB/qH1jAAAAEklEQVR42mNQaHjwHxkzoAsAAEe1E/ltUoX/AAAAAElFTkSuQmCC");

    /// <summary>
    /// A new GUID for each test instance keeps tests from sharing a cache, since xUnit creates a
    /// fresh instance for every test; each test starts with a directory that does not yet exist.
    /// </summary>
    private readonly string _cacheDirectory = Path.Combine(
        Path.GetTempPath(),
        "synenix-image-cache-tests",
        Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The loader may never create the directory, as in the failed-load test, so a missing
        // directory is ignored rather than failing the test.
        try
        {
            Directory.Delete(_cacheDirectory, recursive: true);
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    [AvaloniaFact]
    public async Task LoadsFromLoopbackIntoTheDiskCacheAndAnotherInstanceReadsItWithoutTheServer()
    {
        Uri url;
        // The server is disposed before the second loader runs, so that loader can only succeed
        // from the file the first load wrote.
        using (var server = new PictureServer(delay: TimeSpan.Zero))
        {
            url = server.Url("cover.png");
            using var first = new ImageLoaderService(new ImageLoaderOptions { DiskCacheDirectory = _cacheDirectory });

            ImageLoadResult downloaded = await first.LoadAsync(new ImageLoadRequest(url), TestContext.Current.CancellationToken);

            Assert.True(downloaded.IsSuccess, downloaded.ErrorMessage);
            Assert.False(downloaded.IsFromCache);
            Assert.Equal(new PixelSize(4, 2), downloaded.Image!.PixelSize);
            // Exactly one request reached the server, and exactly one file was written for it.
            Assert.Equal(1, server.Hits);
            Assert.Single(Directory.GetFiles(_cacheDirectory));
        }

        using var second = new ImageLoaderService(new ImageLoaderOptions { DiskCacheDirectory = _cacheDirectory });
        ImageLoadResult cached = await second.LoadAsync(new ImageLoadRequest(url), TestContext.Current.CancellationToken);

        Assert.True(cached.IsSuccess, cached.ErrorMessage);
        Assert.True(cached.IsFromCache);
        Assert.Equal(new PixelSize(4, 2), cached.Image!.PixelSize);
    }

    [AvaloniaFact]
    public async Task TextInsteadOfAPictureIsAFailedResult()
    {
        using var server = new PictureServer(delay: TimeSpan.Zero);
        using var loader = new ImageLoaderService(new ImageLoaderOptions { DiskCacheDirectory = _cacheDirectory });

        ImageLoadResult result = await loader.LoadAsync(
            new ImageLoadRequest(server.Url("readme.txt")),
            TestContext.Current.CancellationToken);

        Assert.False(result.IsSuccess);
        Assert.Equal(ImageLoadStatus.Failed, result.Status);
        Assert.Null(result.Image);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        // Passes when the directory was never created or is empty; a text body must leave no
        // cached file behind.
        Assert.False(Directory.Exists(_cacheDirectory) && Directory.EnumerateFiles(_cacheDirectory).Any());
    }

    [AvaloniaFact]
    public async Task ConcurrentRequestsForOneUrlShareOneDownloadAndDecodeToTheRequestedWidth()
    {
        using var server = new PictureServer(delay: TimeSpan.FromMilliseconds(300));
        using var loader = new ImageLoaderService(new ImageLoaderOptions { DiskCacheDirectory = _cacheDirectory });
        Uri url = server.Url("banner.png");

        // Index 0 asks for width 2 and the others for 65 to 68, so one shared download is decoded
        // separately for each request. The 300 ms server delay keeps all five requests in flight
        // together.
        ImageLoadResult[] results = await Task.WhenAll(Enumerable.Range(0, 5).Select(index =>
            loader.LoadAsync(
                new ImageLoadRequest(url, DecodePixelWidth: index == 0 ? 2 : 64 + index),
                TestContext.Current.CancellationToken)));

        Assert.All(results, result => Assert.True(result.IsSuccess, result.ErrorMessage));
        // Width 2 on the 4 × 2 image keeps the aspect ratio and gives 2 × 1, while the request for
        // width 65 is expected to keep the full 4 × 2 size.
        Assert.Equal(new PixelSize(2, 1), results[0].Image!.PixelSize);
        Assert.Equal(new PixelSize(4, 2), results[1].Image!.PixelSize);
        // One hit for five requests shows that they joined a single download.
        Assert.Equal(1, server.Hits);
    }

    /// <summary>Serves <see cref="Png"/> for *.png and plain text for anything else, on 127.0.0.1.</summary>
    private sealed class PictureServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly TimeSpan _delay;
        private readonly Task _loop;
        private int _hits;

        public PictureServer(TimeSpan delay)
        {
            _delay = delay;
            // Binding a probe listener to port zero lets the OS choose a free port; the probe is
            // then stopped so HttpListener can take that port.
            int port = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Port = port;
            // The accept loop runs on the thread pool from construction and serves requests until
            // Dispose stops the listener.
            _loop = Task.Run(ServeAsync);
        }

        public int Port { get; }

        public int Hits => Volatile.Read(ref _hits);

        public Uri Url(string path) => new($"http://127.0.0.1:{Port}/{path}");

        public void Dispose()
        {
            // Stopping the listener makes the pending GetContextAsync throw, which ends
            // ServeAsync. The wait is capped at five seconds and its exceptions are swallowed, so
            // disposal does not fail a test.
            _listener.Stop();
            _listener.Close();
            try
            {
                _loop.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }

                // Each request is answered on its own task, so a delayed answer does not hold up
                // accepting the next request.
                _ = Task.Run(() => AnswerAsync(context));
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            // The hit is counted before the delay, so Hits also includes requests still being
            // answered.
            Interlocked.Increment(ref _hits);
            if (_delay > TimeSpan.Zero)
            {
                await Task.Delay(_delay);
            }

            // Only the path's ending decides the body: any path ending in .png gets the Png bytes,
            // and everything else gets the text.
            bool picture = context.Request.Url!.AbsolutePath.EndsWith(".png", StringComparison.Ordinal);
            byte[] body = picture ? Png : Encoding.UTF8.GetBytes("This is not a picture, just some text.");
            context.Response.StatusCode = 200;
            context.Response.ContentType = picture ? "image/png" : "text/plain; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            // The client may have closed the connection first; write errors from that are ignored.
            try
            {
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
            }
        }
    }
}
