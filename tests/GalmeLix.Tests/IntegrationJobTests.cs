/*
 * Runs the integration self-test against a loopback folder service and checks that it exits with 0
 * and writes a result.json whose ok is true.
 */
using System.Text.Json;

namespace LordeRix.Tests;

public class IntegrationJobTests
{
    [Fact]
    public async Task IntegrationRunsAgainstTheLoopbackStandIn()
    {
        using var temp = new TempFolder();
        var (origin, binding, token) = FolderService.FolderService.Start();
        var fixture = temp.File("fixture.json");
        // The fixture hands the service's origin, binding and token to the run, with synthetic
        // set.
        File.WriteAllText(fixture, JsonSerializer.Serialize(new { origin, synthetic = true, binding, token }));
        var output = temp.File("out");
        var code = await SelfTest.Integration(fixture, output);
        Assert.True(code == 0, temp.Failure(output));
        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "result.json")));
        Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
    }
}
