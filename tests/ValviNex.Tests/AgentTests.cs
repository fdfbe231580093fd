using Xunit;

namespace ValviNex.Tests;

[Collection("Agent")]
public class AgentTests(AgentFixture agent)
{
    [Fact]
    public async Task StatusAnswersOnceStarted()
    {
        var response = await agent.Client().GetAsync("/Api/v1/status/");
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }
}
