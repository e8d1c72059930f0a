/*
 * Names a hardware profile by Id and Name, with an optional description and required
 * IndexSemantics.
 */
using System.Text.Json.Serialization;

namespace PSet.Core.Profiles;

public sealed class HardwareProfile
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public required IndexSemantics IndexSemantics { get; init; }
}
