namespace DortaRa.Tests;

public class StringTableTests
{
    [Fact]
    public void EachEntryReturnsItsOwnName()
    {
        Assert.Equal("Text245", Resources.StringTable.Text245());
    }
}
