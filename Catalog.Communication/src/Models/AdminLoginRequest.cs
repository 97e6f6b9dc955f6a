/*
 * Credentials for admin login; Command is "check" unless set.
 */
namespace Catalog.Communication.Models;

public sealed class AdminLoginRequest
{
    public string Command { get; init; } = "check";
    public required string Login { get; init; }
    public required string Password { get; init; }
}
