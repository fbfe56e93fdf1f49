namespace DirektDrop.Tests;

public class FolderRulesTests
{
    [Fact]
    public void Smoke() => Assert.Equal("a", FolderRules.Name("a"));
}
