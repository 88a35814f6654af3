// Stand-in for the model behind the dispatch grant: an OpenAI-style chat-completions endpoint that
// answers from the request's own messages and calls no tool.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PeldeNor.Stubs.Backend;

public static class Model
{
    public static IResult Complete(JsonObject request)
    {
        var answer = Answer(request["messages"] as JsonArray);
        if (request["stream"]?.GetValue<bool>() != true)
        {
            return Results.Json(new JsonObject
            {
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["finish_reason"] = "stop",
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                }),
            });
        }
        var lines = Chunks(answer)
            .Select(c => "data: " + JsonSerializer.Serialize(new { choices = new[] { new { index = 0, delta = new { content = c } } } }) + "\n\n")
            .Append("data: [DONE]\n\n");
        return Results.Text(string.Concat(lines), "text/event-stream");
    }

    /// <summary>The last user message's text, which the stand-in gives back as its answer.</summary>
    private static string Answer(JsonArray? messages)
    {
        var user = messages?.OfType<JsonObject>().LastOrDefault(m => m["role"]?.GetValue<string>() == "user");
        var content = user?["content"];
        var text = content is JsonArray parts
            ? string.Join("\n", parts.OfType<JsonObject>().Select(p => p["text"]?.GetValue<string>()).Where(t => !string.IsNullOrEmpty(t)))
            : content?.GetValue<string>() ?? "";
        return text.Trim().Length == 0 ? "（空）" : text.Trim();
    }

    private static IEnumerable<string> Chunks(string text)
    {
        for (var i = 0; i < text.Length; i += 8) yield return text.Substring(i, Math.Min(8, text.Length - i));
    }
}
