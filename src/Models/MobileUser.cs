/*
 * Describes a user: a null Id, Name or Email becomes an empty string, and both admin flags default
 * to false.
 */
namespace Steady.Core.Models;

public sealed record MobileUser
{
    public string Id      { get; init => field = value ?? ""; } = "";
    public string Name    { get; init => field = value ?? ""; } = "";
    public string Email   { get; init => field = value ?? ""; } = "";
    public bool IsAdmin      { get; init; }
    public bool IsSuperAdmin { get; init; }
}
