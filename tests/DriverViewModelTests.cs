using LorsaDex;
using Xunit;

public class DriverViewModelTests
{
    [Fact]
    public async Task SearchWithoutWindowsUpdateSaysItIsUnavailableAndListsNothing()
    {
        // Windows Update cannot be reached off Windows, so the search fails as it does on a PC
        // without the update service; offers from an earlier search must not stay listed.
        var model = new DriverViewModel { Rows = [new DriverOffer("Earlier offer", "Maker", "Model")] };

        await model.ScanCommand.ExecuteAsync(null);

        Assert.StartsWith("Search unavailable: ", model.Status);
        Assert.Empty(model.Rows);
    }
}
