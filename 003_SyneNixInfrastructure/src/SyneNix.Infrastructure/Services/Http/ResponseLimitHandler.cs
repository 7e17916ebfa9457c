namespace SyneNix.Infrastructure.Services.Http;

/// <summary>
/// Caps the size of a response body for requests that carry <see cref="LimitOption"/>: a declared
/// Content-Length over the limit is refused with an <see cref="HttpRequestException"/>, and a body
/// of unknown length throws <see cref="InvalidDataException"/> once reading passes the limit.
/// Requests without the option pass untouched.
/// </summary>
public sealed class ResponseLimitHandler : DelegatingHandler
{
    public static readonly HttpRequestOptionsKey<long> LimitOption = new("SyneNix.ResponseLimit");

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
        // The option is checked after the send, and responses to requests without it are returned
        // as they are.
        if (!request.Options.TryGetValue(LimitOption, out long limit))
        {
            return response;
        }

        long? length = response.Content.Headers.ContentLength;
        // With an unknown length this comparison is false, so such bodies fall through to the
        // wrapper below.
        if (length > limit)
        {
            response.Dispose();
            throw new HttpRequestException($"The response of {length} bytes exceeds the limit of {limit} bytes.");
        }

        // A declared length within the limit is trusted and left unwrapped.
        if (length is null)
        {
            response.Content = new LimitedContent(response.Content, limit);
        }

        return response;
    }

    private sealed class LimitedContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly long _limit;

        public LimitedContent(HttpContent inner, long limit)
        {
            _inner = inner;
            _limit = limit;
            // Headers are copied so Content-Type and similar headers survive the wrapping.
            foreach (KeyValuePair<string, IEnumerable<string>> header in inner.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
            => new LimitedStream(await _inner.ReadAsStreamAsync(cancellationToken), _limit);

        protected override Task<Stream> CreateContentReadStreamAsync()
            => CreateContentReadStreamAsync(CancellationToken.None);

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            Stream stream,
            System.Net.TransportContext? context,
            CancellationToken cancellationToken)
        {
            await using Stream source = await CreateContentReadStreamAsync(cancellationToken);
            await source.CopyToAsync(stream, cancellationToken);
        }

        /// <summary>
        /// The length is reported as unknown, so readers consume the stream and every byte passes
        /// through the count.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    private sealed class LimitedStream(Stream inner, long limit) : Stream
    {
        private long _read;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => _read;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
            => Count(inner.Read(buffer, offset, count));

        /// <summary>
        /// The array overload goes through the Memory overload, so both paths are counted.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => Count(await inner.ReadAsync(buffer, cancellationToken));

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The count is cumulative. With a limit of 100, reads of 60 and 40 pass and any further
        /// byte throws. The bytes of the failing read are already in the caller's buffer.
        /// </summary>
        private int Count(int read)
        {
            _read += read;
            return _read > limit
                ? throw new InvalidDataException($"The response body exceeds the limit of {limit} bytes.")
                : read;
        }
    }
}
