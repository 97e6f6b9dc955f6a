using Catalog.Communication.Abstractions;
using Catalog.Communication.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Catalog.Communication;

// PLACEHOLDER: being written for real (issue 2 / 8).
public sealed class RaceUploadCommunicationClient(HttpClient httpClient, IOptions<CatalogCommunicationOptions> options, ILogger<RaceUploadCommunicationClient> logger) : IRaceUploadCommunicationClient
{
    public void Dispose() => httpClient.Dispose();
    public Task<RawEndpointResponse> LoginAdminAsync(AdminLoginRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> LogoutAdminAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<UploadImageResponse> UploadRaceImageAsync(RaceImageUploadRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<UploadImageResponse> RemoveRaceImageAsync(RaceImageRemoveRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<UploadFileResponse> UploadRaceFileAsync(RaceFileUploadRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> SaveRaceAsync(RaceSaveRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> CreateRacePointsAsync(long raceId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> IndexRacePointAsync(long pointId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> GetRaceDetailAsync(long raceId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> UploadFileToReceiverAsync(ReceiveFileUploadRequest request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> ExecuteGaraCommandAsync(IReadOnlyDictionary<string, string> formFields, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> ExecuteAdminPhotoCommandAsync(AdminPhotoEndpoint endpoint, IReadOnlyDictionary<string, string> formFields, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> ExecutePublicLogonAsync(IReadOnlyDictionary<string, string> formFields, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> ExecuteUsersAsync(HttpMethod method, IReadOnlyDictionary<string, string> formFields = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<RawEndpointResponse> ExecuteFoto2Async(HttpMethod method, IReadOnlyDictionary<string, string>? formFields = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<MediaFileResponse> DownloadThumbnailAsync(string filename, long? idFoto = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<MediaFileResponse> DownloadOriginalAsync(string filename, long? idFoto = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
