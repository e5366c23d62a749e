using Xunit;

namespace GalneNo.Tests;

public class ApplicationVersionTests
{
    [Fact]
    public void ReleaseDateIsTheWriteTimeOfTheFileTheProgramRunsFrom()
    {
        // Here the program's code is compiled into the test assembly; a missing file would give 01.01.1601.
        Assert.Equal(File.GetLastWriteTime(typeof(ApplicationVersionTests).Assembly.Location), ApplicationVersion.ReleaseDate);
    }
}
