using Xunit;

public class SlyWatchTests
{
    [Theory]
    [InlineData("")]
    [InlineData("1 2 log.txt")]
    [InlineData("x 2 log.txt 30 cmd")]
    [InlineData("1 2 log.txt soon cmd")]
    public void UnusableArgumentsExit1(string args)
    {
        string printed;
        Assert.Equal(1, Run.Exe("SlyWatch.exe", args, out printed));
    }
}
