/*
 * Calls the catalog's admin pages, public pages and file receiver over one HttpClient. Each public
 * method builds a relative path, either under the admin base through Admin or directly under the
 * base URI, plus a factory that creates its body. Requests go through SendFieldsAsync or
 * SendFileAsync, or straight to SendRawAsync or DownloadAsync. All of these call SendAsync, which
 * resolves the path against _baseUri and runs the retry loop, calling the body factory again for
 * each attempt. SendRawAsync reads the answer as text, while DownloadAsync reads it as bytes along
 * with its media type and file name.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Catalog.Communication.Abstractions;
using Catalog.Communication.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Catalog.Communication;

/// <summary>
/// HTTP client for the catalog pages named in CatalogEndpoints. Non-success answers come back as
/// data; transient failures (network errors, timeouts, 408, 429, 5xx) are retried RetryCount times,
/// waiting RetryBaseDelay, then twice that, and so on. Callers' streams are read, never disposed.
/// </summary>
public sealed class RaceUploadCommunicationClient(HttpClient httpClient, IOptions<CatalogCommunicationOptions> options, ILogger<RaceUploadCommunicationClient> logger) : IRaceUploadCommunicationClient
{
    private readonly CatalogCommunicationOptions _options = options.Value;

    /// <summary>
    /// BaseUri with a trailing slash, so relative page paths keep its last segment.
    /// </summary>
    private readonly Uri _baseUri = options.Value.BaseUri.AbsoluteUri.EndsWith('/') ? options.Value.BaseUri : new Uri(options.Value.BaseUri.AbsoluteUri + "/");

    /// <summary>
    /// Disposes the HttpClient passed to the constructor, so any other code sharing that HttpClient
    /// loses it too.
    /// </summary>
    public void Dispose() => httpClient.Dispose();

    /// <summary>
    /// Form leaves out any of the three values that is null, so that field is not sent at all
    /// rather than sent empty.
    /// </summary>
    public Task<RawEndpointResponse> LoginAdminAsync(AdminLoginRequest request, CancellationToken cancellationToken = default)
        => SendRawAsync(HttpMethod.Post, Admin(CatalogEndpoints.Login), () => Form(
            (nameof(request.Command), request.Command),
            (nameof(request.Login), request.Login),
            (nameof(request.Password), request.Password)), cancellationToken);

    /// <summary>
    /// Posts with no body at all.
    /// </summary>
    public Task<RawEndpointResponse> LogoutAdminAsync(CancellationToken cancellationToken = default)
        => SendRawAsync(HttpMethod.Post, Admin(CatalogEndpoints.Logout), null, cancellationToken);

    /// <summary>
    /// The file goes in a multipart part named by request.FormFieldName, after the three text
    /// fields; with no buffer size given, the file is copied in 81920-byte reads.
    /// </summary>
    public async Task<UploadImageResponse> UploadRaceImageAsync(RaceImageUploadRequest request, CancellationToken cancellationToken = default)
    {
        var raw = await SendFileAsync(Admin(CatalogEndpoints.RaceImage), request.FormFieldName, request.FileName, request.FileStream, null, request.ContentType, cancellationToken,
            (nameof(request.Id), Text(request.Id)),
            (nameof(request.CodImage), Text(request.CodImage)),
            (nameof(request.TotImgNumber), Text(request.TotImgNumber))).ConfigureAwait(false);
        return new UploadImageResponse { StatusCode = raw.StatusCode, Body = raw.Body, Headers = raw.Headers };
    }

    /// <summary>
    /// Sends the same three fields as the upload, but url-encoded and with no file, and reuses the
    /// image response type.
    /// </summary>
    public async Task<UploadImageResponse> RemoveRaceImageAsync(RaceImageRemoveRequest request, CancellationToken cancellationToken = default)
    {
        var raw = await SendRawAsync(HttpMethod.Post, Admin(CatalogEndpoints.RaceImageRemove), () => Form(
            (nameof(request.Id), Text(request.Id)),
            (nameof(request.CodImage), Text(request.CodImage)),
            (nameof(request.TotImgNumber), Text(request.TotImgNumber))), cancellationToken).ConfigureAwait(false);
        return new UploadImageResponse { StatusCode = raw.StatusCode, Body = raw.Body, Headers = raw.Headers };
    }

    /// <summary>
    /// Takes the same multipart path as the image upload, with CodFile and Id as the text fields.
    /// </summary>
    public async Task<UploadFileResponse> UploadRaceFileAsync(RaceFileUploadRequest request, CancellationToken cancellationToken = default)
    {
        var raw = await SendFileAsync(Admin(CatalogEndpoints.RaceFile), request.FormFieldName, request.FileName, request.FileStream, null, request.ContentType, cancellationToken,
            (nameof(request.CodFile), Text(request.CodFile)),
            (nameof(request.Id), Text(request.Id))).ConfigureAwait(false);
        return new UploadFileResponse { StatusCode = raw.StatusCode, Body = raw.Body, Headers = raw.Headers };
    }

    /// <summary>
    /// Dates go out as year-month-day in the invariant culture, so the text does not depend on the
    /// client machine's culture; a null EndDate, like any null field, is left out of the form.
    /// </summary>
    public Task<RawEndpointResponse> SaveRaceAsync(RaceSaveRequest request, CancellationToken cancellationToken = default)
        => SendRawAsync(HttpMethod.Post, Admin(CatalogEndpoints.SaveRace), () => Form(
            (nameof(request.CodGara), Text(request.CodGara)),
            (nameof(request.IdGara), Text(request.IdGara)),
            (nameof(request.Description), request.Description),
            (nameof(request.StartDate), request.StartDate.ToString(CatalogEndpoints.DateFormat, CultureInfo.InvariantCulture)),
            (nameof(request.EndDate), request.EndDate?.ToString(CatalogEndpoints.DateFormat, CultureInfo.InvariantCulture)),
            (nameof(request.TipoGaraId), Text(request.TipoGaraId)),
            (nameof(request.EventoInLinea), Text(request.EventoInLinea)),
            (nameof(request.TipoIndicizzazione), Text(request.TipoIndicizzazione)),
            (nameof(request.FreeEvent), Text(request.FreeEvent)),
            (nameof(request.PathBase), request.PathBase),
            (nameof(request.Localita), request.Localita)), cancellationToken);

    /// <summary>
    /// The id travels in a field named raceId, formatted invariantly; for example, 42 is sent as
    /// raceId=42.
    /// </summary>
    public Task<RawEndpointResponse> CreateRacePointsAsync(long raceId, CancellationToken cancellationToken = default)
        => SendRawAsync(HttpMethod.Post, Admin(CatalogEndpoints.CreatePoints), () => Form((CatalogEndpoints.RaceId, Text(raceId))), cancellationToken);

    public Task<RawEndpointResponse> IndexRacePointAsync(long pointId, CancellationToken cancellationToken = default)
        => SendRawAsync(HttpMethod.Post, Admin(CatalogEndpoints.IndexPoint), () => Form((CatalogEndpoints.PointId, Text(pointId))), cancellationToken);

    /// <summary>
    /// A GET with its only field in the query string; for example, race 7 gives
    /// gara_dettaglio.abl?raceId=7 under the admin base.
    /// </summary>
    public Task<RawEndpointResponse> GetRaceDetailAsync(long raceId, CancellationToken cancellationToken = default)
        => SendRawAsync(HttpMethod.Get, Admin(CatalogEndpoints.RaceDetail) + Query((CatalogEndpoints.RaceId, Text(raceId))), null, cancellationToken);

    /// <summary>
    /// The leading slash is trimmed so the receiver path resolves under BaseUri rather than at the
    /// host root. The flag is written as lowercase true or false, not the capitalized form
    /// bool.ToString gives. The caller's BufferSize sets the read size of the file copy.
    /// </summary>
    public Task<RawEndpointResponse> UploadFileToReceiverAsync(ReceiveFileUploadRequest request, CancellationToken cancellationToken = default)
        => SendFileAsync(_options.ReceiveFilePath.TrimStart('/'), CatalogEndpoints.ReceiveFileField, request.FileName, request.FileStream, request.BufferSize, request.ContentType, cancellationToken,
            (nameof(request.FileName), request.FileName),
            (nameof(request.DestinationPath), request.DestinationPath),
            (nameof(request.OverwriteRemoteFile), request.OverwriteRemoteFile ? "true" : "false"));

    /// <summary>
    /// The caller's dictionary becomes the form exactly as given, with no checks on the field
    /// names.
    /// </summary>
    public Task<RawEndpointResponse> ExecuteGaraCommandAsync(IReadOnlyDictionary<string, string> formFields, CancellationToken cancellationToken = default)
        => SendFieldsAsync(HttpMethod.Post, Admin(CatalogEndpoints.GaraCommand), formFields, cancellationToken);

    public Task<RawEndpointResponse> ExecuteAdminPhotoCommandAsync(AdminPhotoEndpoint endpoint, IReadOnlyDictionary<string, string> formFields, CancellationToken cancellationToken = default)
        => SendFieldsAsync(HttpMethod.Post, Admin(CatalogEndpoints.AdminPhoto(endpoint)), formFields, cancellationToken);

    public Task<RawEndpointResponse> ExecutePublicLogonAsync(IReadOnlyDictionary<string, string> formFields, CancellationToken cancellationToken = default)
        => SendFieldsAsync(HttpMethod.Post, CatalogEndpoints.PublicLogon, formFields, cancellationToken);

    /// <summary>
    /// With GET or HEAD the fields go in the query string; any other method sends them as a form
    /// body.
    /// </summary>
    public Task<RawEndpointResponse> ExecuteUsersAsync(HttpMethod method, IReadOnlyDictionary<string, string> formFields = null, CancellationToken cancellationToken = default)
        => SendFieldsAsync(method, CatalogEndpoints.Users, formFields, cancellationToken);

    public Task<RawEndpointResponse> ExecuteFoto2Async(HttpMethod method, IReadOnlyDictionary<string, string>? formFields = null, CancellationToken cancellationToken = default)
        => SendFieldsAsync(method, CatalogEndpoints.Foto2, formFields, cancellationToken);

    /// <summary>
    /// A null idFoto is left out of the query; for example, filename a b.jpg alone gives
    /// thumb.abl?filename=a%20b.jpg.
    /// </summary>
    public Task<MediaFileResponse> DownloadThumbnailAsync(string filename, long? idFoto = null, CancellationToken cancellationToken = default)
        => DownloadAsync(CatalogEndpoints.Thumbnail, filename, idFoto, cancellationToken);

    public Task<MediaFileResponse> DownloadOriginalAsync(string filename, long? idFoto = null, CancellationToken cancellationToken = default)
        => DownloadAsync(CatalogEndpoints.Original, filename, idFoto, cancellationToken);

    /// <summary>
    /// Slashes at both ends of the configured base are trimmed, so /admin/pg_portal/ and
    /// admin/pg_portal both give admin/pg_portal/page, a path relative to _baseUri.
    /// </summary>
    private string Admin(string page) => $"{_options.AdminPageBasePath.Trim('/')}/{page}";

    /// <summary>
    /// The invariant culture keeps the minus sign from changing with the machine's culture; null
    /// stays null, so Form and Query drop the field.
    /// </summary>
    private static string? Text(long? value) => value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only null values are dropped; an empty string is still sent as an empty field.
    /// </summary>
    private static HttpContent Form(params (string Name, string? Value)[] fields)
        => new FormUrlEncodedContent(fields.Where(f => f.Value != null).Select(f => KeyValuePair.Create(f.Name, f.Value!)));

    /// <summary>
    /// Names and values are percent-encoded, with a space becoming %20. The result always starts
    /// with ?, and is just ? when every value is null.
    /// </summary>
    private static string Query(params (string Name, string? Value)[] fields)
        => "?" + string.Join('&', fields.Where(f => f.Value != null).Select(f => $"{Uri.EscapeDataString(f.Name)}={Uri.EscapeDataString(f.Value!)}"));

    /// <summary>
    /// Reads and HEADs carry the fields in the query string, every other method as a form body.
    /// </summary>
    private Task<RawEndpointResponse> SendFieldsAsync(HttpMethod method, string path, IReadOnlyDictionary<string, string>? fields, CancellationToken cancellationToken)
    {
        // A null dictionary counts as empty; with no pairs, a GET or HEAD keeps the bare path
        // instead of gaining a lone ?.
        var pairs = (fields ?? new Dictionary<string, string>()).Select(f => (f.Key, f.Value)).ToArray();
        return method == HttpMethod.Get || method == HttpMethod.Head
            ? SendRawAsync(method, pairs.Length == 0 ? path : path + Query(pairs), null, cancellationToken)
            : SendRawAsync(method, path, () => Form(pairs), cancellationToken);
    }

    /// <summary>
    /// Multipart upload of the caller's stream; a stream that can't seek is copied once so each
    /// attempt sends the same bytes.
    /// </summary>
    private async Task<RawEndpointResponse> SendFileAsync(string path, string fileField, string fileName, Stream stream, int? bufferSize, string? contentType, CancellationToken cancellationToken, params (string Name, string? Value)[] fields)
    {
        // A stream that cannot seek is read to its end into memory before the first attempt, so
        // the whole file is held in memory. This copy is disposed when the method returns, after
        // every attempt; the caller's own stream is left open.
        await using var copy = stream.CanSeek ? null : new MemoryStream();
        if (copy != null)
        {
            await stream.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
        }
        var source = copy ?? stream;
        // A seekable stream is sent from its current position, so any bytes before that position
        // are skipped. The copy starts at 0 because copying left its position at the end.
        var start = copy != null ? 0 : stream.Position;

        // The factory runs once per attempt, so each retry gets a new multipart body and boundary
        // over the same source bytes.
        return await SendRawAsync(HttpMethod.Post, path, () =>
        {
            var content = new MultipartFormDataContent();
            // Null fields are skipped; the text parts go first and the file part last.
            foreach (var (name, value) in fields.Where(f => f.Value != null))
            {
                content.Add(new StringContent(value!), name);
            }
            var file = new CallerStreamContent(source, start, bufferSize ?? 81920);
            file.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/octet-stream");
            // The part's Content-Disposition carries fileField as its name and fileName as its
            // filename.
            content.Add(file, fileField, fileName);
            return content;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the whole body as text and then disposes the response, so the returned data outlives
    /// it. An error status comes back like any other status.
    /// </summary>
    private async Task<RawEndpointResponse> SendRawAsync(HttpMethod method, string path, Func<HttpContent>? content, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, path, content, cancellationToken).ConfigureAwait(false);
        return new RawEndpointResponse
        {
            StatusCode = response.StatusCode,
            Body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
            Headers = HeadersOf(response)
        };
    }

    /// <summary>
    /// The query always carries filename, and carries idFoto only when it has a value. The body is
    /// read fully as bytes before the response is disposed.
    /// </summary>
    private async Task<MediaFileResponse> DownloadAsync(string page, string filename, long? idFoto, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, page + Query((CatalogEndpoints.FileName, filename), (CatalogEndpoints.IdFoto, Text(idFoto))), null, cancellationToken).ConfigureAwait(false);
        // FileNameStar, the encoded form of the name, wins over the plain FileName, and
        // surrounding quotes are trimmed from either one. ContentType keeps only the media type,
        // without charset or other parameters.
        var disposition = response.Content.Headers.ContentDisposition;
        return new MediaFileResponse
        {
            StatusCode = response.StatusCode,
            Content = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
            ContentType = response.Content.Headers.ContentType?.MediaType,
            FileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"'),
            Headers = HeadersOf(response)
        };
    }

    /// <summary>
    /// Tries at most RetryCount + 1 times. With RetryCount 2 and a one-second base delay, two 503
    /// answers wait 1 s and then 2 s, and a third 503 is returned to the caller as it is.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, Func<HttpContent>? content, CancellationToken cancellationToken)
    {
        var uri = new Uri(_baseUri, path);
        for (var attempt = 0; ; attempt++)
        {
            // A new request message is built each time, since one cannot be sent twice. Disposing
            // it at the end of the iteration also disposes its content, which is why content
            // arrives as a factory.
            using var request = new HttpRequestMessage(method, uri) { Content = content?.Invoke() };
            try
            {
                var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                logger.LogDebug("{Method} {Uri} -> {Status}", method, uri, (int)response.StatusCode);
                // On the last attempt, any status is returned, transient or not.
                if (attempt >= _options.RetryCount || !IsTransient(response.StatusCode))
                {
                    return response;
                }
                // Disposes the transient answer before waiting, which releases its connection.
                response.Dispose();
                logger.LogWarning("{Method} {Uri} answered {Status}; retry {Attempt} of {Count}", method, uri, (int)response.StatusCode, attempt + 1, _options.RetryCount);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && attempt < _options.RetryCount && !cancellationToken.IsCancellationRequested)
            {
                // Only network errors and timeouts are retried, and only while attempts remain and
                // the caller has not cancelled; otherwise the exception leaves this method.
                // HttpClient's own timeout surfaces as TaskCanceledException without the caller's
                // token being cancelled, so it is retried.
                logger.LogWarning(ex, "{Method} {Uri} failed; retry {Attempt} of {Count}", method, uri, attempt + 1, _options.RetryCount);
            }
            // The wait doubles each time: attempt 0 waits RetryBaseDelay, attempt 1 twice that,
            // and attempt 2 four times. A cancellation during the wait throws.
            await Task.Delay(_options.RetryBaseDelay * Math.Pow(2, attempt), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Any code of 500 or more counts as transient, including 501.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status)
        => status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>
    /// Merges response and content headers into one lookup whose keys ignore case; a header with
    /// several values keeps all of them in its list.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> HeadersOf(HttpResponseMessage response)
        => response.Headers.Concat(response.Content.Headers)
            .ToDictionary(h => h.Key, h => (IReadOnlyList<string>)h.Value.ToList(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sends the caller's stream from its starting position on every attempt and leaves it open.
    /// </summary>
    private sealed class CallerStreamContent(Stream stream, long start, int bufferSize) : HttpContent
    {
        /// <summary>
        /// Each attempt builds a new instance over the same stream, so the position is reset here
        /// before every copy.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
        {
            stream.Position = start;
            await stream.CopyToAsync(target, bufferSize).ConfigureAwait(false);
        }

        protected override bool TryComputeLength(out long length)
        {
            // Declares the length up front; for example, a 10,000-byte stream started at 2,000
            // gives 8,000. This needs a seekable stream, which SendFileAsync ensures by copying
            // any other kind.
            length = stream.Length - start;
            return true;
        }
    }
}
