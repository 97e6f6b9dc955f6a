/*
 * Declares the asynchronous operations of a client for an admin web back end. It covers admin
 * login and logout, race image and file upload or removal, race save, point creation and indexing,
 * detail lookup, file transfer to a receiver, generic form-field commands, and thumbnail or
 * original downloads. Most calls return a RawEndpointResponse with status, body text and headers,
 * and the caller reads the outcome from it; downloads return bytes in a MediaFileResponse. The
 * registered implementation keeps cookies in a singleton container, so cookies received by one
 * call are sent by later calls from any instance.
 */
using Catalog.Communication.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Catalog.Communication.Abstractions;

/// <summary>
/// Each resolved instance owns its own HttpClient, which disposing the client can release; the DI
/// container disposes transient instances it created when their scope ends.
/// </summary>
public interface IRaceUploadCommunicationClient : IDisposable
{
    Task<RawEndpointResponse> LoginAdminAsync(AdminLoginRequest request, CancellationToken cancellationToken = default);
    Task<RawEndpointResponse> LogoutAdminAsync(CancellationToken cancellationToken = default);

    Task<UploadImageResponse> UploadRaceImageAsync(RaceImageUploadRequest request, CancellationToken cancellationToken = default);
    Task<UploadImageResponse> RemoveRaceImageAsync(RaceImageRemoveRequest request, CancellationToken cancellationToken = default);

    Task<UploadFileResponse> UploadRaceFileAsync(RaceFileUploadRequest request, CancellationToken cancellationToken = default);

    Task<RawEndpointResponse> SaveRaceAsync(RaceSaveRequest request, CancellationToken cancellationToken = default);

    Task<RawEndpointResponse> CreateRacePointsAsync(
        long raceId,
        CancellationToken cancellationToken = default
    );

        Task<RawEndpointResponse> IndexRacePointAsync(
        long pointId,
        CancellationToken cancellationToken = default
    );

    Task<RawEndpointResponse> GetRaceDetailAsync(
    long raceId,
    CancellationToken cancellationToken = default);

    Task<RawEndpointResponse> UploadFileToReceiverAsync(
    ReceiveFileUploadRequest request,
    CancellationToken cancellationToken = default);

    Task<RawEndpointResponse> ExecuteGaraCommandAsync(
            IReadOnlyDictionary<string, string> formFields,
            CancellationToken cancellationToken = default);

    Task<RawEndpointResponse> ExecuteAdminPhotoCommandAsync(
            AdminPhotoEndpoint endpoint,
            IReadOnlyDictionary<string, string> formFields,
            CancellationToken cancellationToken = default);
            
            Task<RawEndpointResponse> ExecutePublicLogonAsync(
            IReadOnlyDictionary<string, string> formFields,
            CancellationToken cancellationToken = default);

    /// <summary>
    /// formFields defaults to null, so a call may send no form fields at all.
    /// </summary>
    Task<RawEndpointResponse> ExecuteUsersAsync(
        HttpMethod method,
        IReadOnlyDictionary<string, string> formFields = null,
        CancellationToken cancellationToken = default);

    Task<RawEndpointResponse> ExecuteFoto2Async(
        HttpMethod method,
        IReadOnlyDictionary<string, string>? formFields = null,
        CancellationToken cancellationToken = default);

    Task<MediaFileResponse> DownloadThumbnailAsync(
        string filename,
        long? idFoto = null,
        CancellationToken cancellationToken = default);

    Task<MediaFileResponse> DownloadOriginalAsync(
        string filename,
        long? idFoto = null,
        CancellationToken cancellationToken = default);
}
