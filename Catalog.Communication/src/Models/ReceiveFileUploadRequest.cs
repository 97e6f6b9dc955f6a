/*
 * Input for UploadFileToReceiverAsync: file stream and name, remote DestinationPath, overwrite
 * flag (false by default), and optional buffer size and content type.
 */
using System.IO;

namespace Catalog.Communication.Models;

public sealed class ReceiveFileUploadRequest
{
    public required string FileName { get; init; }
    public required Stream FileStream { get; init; }
    public required string DestinationPath { get; init; }
    public bool OverwriteRemoteFile { get; init; }
    public int? BufferSize { get; init; }
    public string? ContentType { get; init; }
}
