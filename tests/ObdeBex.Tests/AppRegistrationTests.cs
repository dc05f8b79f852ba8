using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class AppRegistrationTests
{
    [Fact]
    public void OpenCommandQuotesTheFullExecutablePathAndTheFileArgument()
    {
        var relative = Path.Combine("apps", "..", "ObdeBex", "ObdeBex.exe");

        // A relative path with ".." must come out as its full, resolved path, quoted like the "%1"
        // argument.
        Assert.Equal($"\"{Path.GetFullPath(relative)}\" \"%1\"", WindowsAppRegistration.BuildOpenCommand(relative));
        Assert.False(WindowsAppRegistration.RepairCurrentExecutableRegistration());
    }
}
