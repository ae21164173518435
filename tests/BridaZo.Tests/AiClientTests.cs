/*
 * Checks the request body AiClient.AskBody builds: the license key, machine id and question are
 * always sent, and the saved AI model and key only when set.
 */
using BridaZo.App;
using BridaZo.App.Ai;

namespace BridaZo.Tests;

public class AiClientTests
{
    [Theory]
    [InlineData("openai/gpt-5", "sk-1", "openai/gpt-5", "sk-1")]
    [InlineData(" ", "", null, null)]
    public void A_question_carries_the_saved_model_and_key_only_when_set(string model, string key, string? sentModel, string? sentKey)
    {
        var body = AiClient.AskBody(new DriverLicenseState { Key = "L", MachineId = "M" }, "q", "c", "en",
            new AppSettings { AiModel = model, AiKey = key });

        Assert.Equal(("L", "M", "q"), (body["key"], body["machineId"], body["question"]));
        Assert.Equal(sentModel, body.GetValueOrDefault("model"));
        Assert.Equal(sentKey, body.GetValueOrDefault("apiKey"));
    }
}
