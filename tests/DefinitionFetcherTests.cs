/*
 * DefinitionFetcher is run against the in-memory service that WebApplicationFactory starts from
 * the Program in stubs, which answers from its words.json. CreateClient supplies the base address,
 * so the fetcher's relative entry path reaches that service.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MyanReadDictionary;

// The fetcher against the stand-in for the online dictionary, served in memory.
public class DefinitionFetcherTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly DefinitionFetcher _fetcher;

    public DefinitionFetcherTests(WebApplicationFactory<Program> api) => _fetcher = new(api.CreateClient());

    [Fact]
    public async Task WordTheStandInHasComesBackFoundWithItsDefinitions()
    {
        // The HTML puts each part of speech in italics, with that meaning's definitions after it.
        var found = Assert.IsType<DefinitionFetcher.Result.Found>(await _fetcher.FetchAsync("lantern", CancellationToken.None));
        Assert.Equal("lantern", found.Entry.Word);
        Assert.Contains("<i>verb</i>", found.Entry.DefinitionHtml);
        Assert.Contains("A case of transparent material", found.Entry.DefinitionHtml);
    }

    /// <summary>
    /// The service answers 404 for a word it lacks, and FetchAsync turns that into NotFound.
    /// </summary>
    [Fact]
    public async Task WordTheStandInLacksIsNotFound()
        => Assert.IsNotType<DefinitionFetcher.Result.Found>(await _fetcher.FetchAsync("xyzzy", CancellationToken.None));

    /// <summary>
    /// An already cancelled token makes GetAsync throw, and the filtered catch returns Failed
    /// instead of letting the exception out.
    /// </summary>
    [Fact]
    public async Task CancelledTokenIsNotFoundWithoutThrowing()
        => Assert.IsNotType<DefinitionFetcher.Result.Found>(await _fetcher.FetchAsync("kettle", new CancellationToken(true)));
}
