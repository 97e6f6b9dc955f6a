using Catalog.Communication.Models;

namespace Catalog.Communication;

/// <summary>
/// Page names and the form fields that are not request-model properties, in one place for the
/// client and for the stand-in server (stubs/CatalogServer). Admin pages sit under
/// CatalogCommunicationOptions.AdminPageBasePath, public pages directly under BaseUri; the receiver
/// is CatalogCommunicationOptions.ReceiveFilePath. Request models travel as form fields named after
/// their properties.
/// </summary>
public static class CatalogEndpoints
{
    public const string Login = "login.abl";
    public const string Logout = "logout.abl";
    public const string SaveRace = "gara_salva.abl";
    public const string GaraCommand = "gara.abl";
    public const string CreatePoints = "punti_crea.abl";
    public const string IndexPoint = "punto_indicizza.abl";
    public const string RaceDetail = "gara_dettaglio.abl";
    public const string RaceImage = "gara_immagine.abl";
    public const string RaceImageRemove = "gara_immagine_rimuovi.abl";
    public const string RaceFile = "gara_file.abl";

    public const string PublicLogon = "logon.abl";
    public const string Users = "users.abl";
    public const string Foto2 = "foto2.abl";
    public const string Thumbnail = "thumb.abl";
    public const string Original = "original.abl";

    /// <summary>Fields named after the client method parameters they carry.</summary>
    public const string RaceId = "raceId";
    public const string PointId = "pointId";
    public const string FileName = "filename";
    public const string IdFoto = "idFoto";

    /// <summary>Multipart field of the receiver's file part.</summary>
    public const string ReceiveFileField = nameof(ReceiveFileUploadRequest.FileStream);

    public const string DateFormat = "yyyy-MM-dd";

    public static string AdminPhoto(AdminPhotoEndpoint endpoint) => endpoint switch
    {
        AdminPhotoEndpoint.Foto => "foto.abl",
        AdminPhotoEndpoint.TipoGara => "tipo_gara.abl",
        AdminPhotoEndpoint.LogFoto => "log_foto.abl",
        _ => throw new ArgumentOutOfRangeException(nameof(endpoint))
    };
}
