/*
 * Fields for SaveRaceAsync. Description, StartDate and TipoGaraId must be set. IdGara and the int
 * flags default to 0, and CodGara, EndDate, PathBase and Localita may stay null. Dates are
 * DateOnly and carry no time.
 */
using System;

namespace Catalog.Communication.Models;

public sealed class RaceSaveRequest
{
    public long? CodGara { get; init; }
    public long IdGara { get; init; }
    public required string Description { get; init; }
    public required DateOnly StartDate { get; init; }
    public DateOnly? EndDate { get; init; }
    public required long TipoGaraId { get; init; }
    public int EventoInLinea { get; init; }
    public int TipoIndicizzazione { get; init; }
    public int FreeEvent { get; init; }
    public string? PathBase { get; init; }
    public string? Localita { get; init; }
}
