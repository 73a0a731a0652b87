namespace Frontier.Client.Services;

// Placeholder, being written.
public sealed class McpSession
{
    public McpSession(bool enableSimpleEdit) { }
    public McpProcessResult Process(string text) => new(text, [], []);
    public IEnumerable<string> BuildSimpleEditSet(SimpleEditRequest request, string content) => [];
}
