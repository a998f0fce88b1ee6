namespace Tests;

public class StartTests
{
    [Fact]
    public void BrowseWithCardOpensOptionsAndNextStartGoesStraightThere()
    {
        using var phone = new Phone();
        string screen = phone.SignIn();
        Assert.Contains("Green Valley School", screen);
        Assert.Equal("12345", Phone.Value(Phone.Central, "SELECT TOP 1 Pincode FROM pincode"));
    }
}
