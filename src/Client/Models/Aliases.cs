/*
 * Holds an alias's name, the command it stands for and an enabled flag, plus the result record of
 * expanding a line.
 */
namespace Frontier.Client.Models;

public sealed class AliasDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    public AliasDefinition Copy() => (AliasDefinition)MemberwiseClone();
}

public sealed record AliasExpansion(bool IsAlias, string Text, string? Error);
