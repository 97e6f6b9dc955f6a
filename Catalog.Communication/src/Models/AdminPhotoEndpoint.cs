/*
 * Selects the target of ExecuteAdminPhotoCommandAsync; values are explicit.
 */
namespace Catalog.Communication.Models;

public enum AdminPhotoEndpoint
{
    Foto = 0,
    TipoGara = 1,
    LogFoto = 2
}
