// Stand-in for the online dictionary that DefinitionFetcher asks (the Free Dictionary API),
// which these machines cannot reach. It answers GET api/v2/entries/en/{word} in that service's
// JSON shape from words.json beside it, and 404 for any word the file lacks.
using System;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
// words.json maps each word to the array of entries that the service returns for it.
var words = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "words.json")))!.AsObject();

app.MapGet("/api/v2/entries/en/{word}", (string word) =>
    words[word.ToLowerInvariant()] is JsonNode entries
        ? Results.Content(entries.ToJsonString(), "application/json")
        : Results.NotFound(new { title = "No Definitions Found" }));

app.Run();
