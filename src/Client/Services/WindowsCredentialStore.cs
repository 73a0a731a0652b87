using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Frontier.Client.Services;

public sealed record StoredCredential(string Password);

/// <summary>
/// Keeps each profile's password in its own file, protected with DPAPI for the current user, so
/// no password is ever written to the settings file.
/// </summary>
public sealed class WindowsCredentialStore
{
    private readonly string _root;

    public WindowsCredentialStore(string root) => _root = Path.GetFullPath(root);

    private string PathFor(Guid profileId) => Path.Combine(_root, profileId.ToString("D") + ".bin");

    public StoredCredential? Read(Guid profileId)
    {
        string path = PathFor(profileId);
        if (!File.Exists(path))
        {
            return null;
        }
        byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        return new StoredCredential(Encoding.UTF8.GetString(clear));
    }

    public void Write(Guid profileId, string password)
    {
        Directory.CreateDirectory(_root);
        byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(PathFor(profileId), protectedBytes);
    }

    public void Delete(Guid profileId) => File.Delete(PathFor(profileId));
}
