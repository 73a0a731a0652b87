namespace Frontier.Client.Services;

public sealed record SimpleEditRequest(
    string Package,
    string Reference,
    string Name,
    string Type,
    IReadOnlyList<string> Content,
    string? LegacyUploadCommand = null)
{
    public string? GameUploadCommand =>
        !string.IsNullOrWhiteSpace(LegacyUploadCommand) ? LegacyUploadCommand :
        Type.Equals("moo-code", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(Reference) && !Reference.Contains('\r') && !Reference.Contains('\n')
            ? $"@program {Reference.Trim()}"
            : null;
}

public sealed record McpProcessResult(
    string DisplayText,
    IReadOnlyList<string> Responses,
    IReadOnlyList<SimpleEditRequest> EditRequests);
