/*
 * Checks that LoginAutomation.BuildCommand gives "connect USER PASSWORD" for a StandardMoo profile
 * and null for a Manual one.
 */
using Frontier.Client.Models;
using Frontier.Client.Services;
using Xunit;

namespace Frontier.Tests;

public class LoginAutomationTests
{
    [Fact]
    public void StandardMooSendsTheConnectLineAndManualSendsNothing()
    {
        var profile = new ConnectionProfile { Username = "bob", AuthenticationMethod = AuthenticationMethod.StandardMoo };
        Assert.Equal("connect bob secret", LoginAutomation.BuildCommand(profile, "secret"));
        profile.AuthenticationMethod = AuthenticationMethod.Manual;
        Assert.Null(LoginAutomation.BuildCommand(profile, "secret"));
    }
}
