using Frontier.Client.Models;
namespace Frontier.Client.Services;
public sealed class ConfigurationStore
{
    public static ConfigurationStore CreateDefault() => new();
    public Task<ClientConfiguration> LoadAsync() => Task.FromResult(new ClientConfiguration());
    public Task SaveAsync(ClientConfiguration c) => Task.CompletedTask;
}
public sealed class WindowsCredentialStore { public StoredCredential? Read(Guid id) => null; }
public sealed record StoredCredential(string Password);
public static class DeferredTwilightSupport { public static Task ArchiveAsync(ClientConfiguration c, string a, string b, string d) => Task.CompletedTask; }
