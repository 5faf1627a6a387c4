/*
 * Runs the self-test into a temp folder and requires exit code 0 and ok true in result.json; on
 * failure, failure.txt becomes the assertion message.
 */
using System.Text.Json;

namespace LordeRix.Tests;

public class SelfTestJobTests
{
    [Fact]
    public async Task SelfTestRunPasses()
    {
        using var temp = new TempFolder();
        var code = await SelfTest.Run(temp.Path);
        Assert.True(code == 0, temp.Failure(temp.Path));
        using var result = JsonDocument.Parse(File.ReadAllText(temp.File("result.json")));
        Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
    }
}
