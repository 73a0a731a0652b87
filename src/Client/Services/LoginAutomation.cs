/*
 * Builds the login line sent after connecting. Each of the three automatic methods sends
 * 'connect', the username and the password separated by spaces; Manual sends nothing, and any
 * other method throws.
 */
using Frontier.Client.Models;

namespace Frontier.Client.Services;

public static class LoginAutomation
{
    public static string? BuildCommand(ConnectionProfile profile, string password) => profile.AuthenticationMethod switch
    {
        AuthenticationMethod.ConnectCommand or AuthenticationMethod.CommandSequence or AuthenticationMethod.OneCommandAfterConnect => $"connect {profile.Username} {password}",
        AuthenticationMethod.Manual => null,
        _ => throw new InvalidOperationException("Choose an authentication method for this profile.")
    };
}
