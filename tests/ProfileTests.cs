/*
 * Checks the parameter share-link codec and the params.txt handling: links are built from trimmed,
 * order-independent key/value maps and parsed back, each malformed link or payload gets its own
 * error text, updates rewrite matching lines in place and append new keys, and the runtime lists
 * catalog fields before any extra keys.
 */
using System.Text;
using SpotifyJukeboxAgent.Configuration;
using SpotifyJukeboxAgent.Profiles;
using static SpotifyJukeboxAgent.Tests.TestSupport;

namespace SpotifyJukeboxAgent.Tests;

public class ProfileTests
{
    /// <summary>
    /// Encodes JSON as unpadded URL-safe Base64, the form the link's data parameter takes.
    /// </summary>
    private static string Payload(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void ShareLinkRoundTripsTrimmedSortedValues()
    {
        // The blank key is dropped and surrounding spaces are trimmed from keys and values.
        var link = ParamsShareLinkCodec.BuildLink(new Dictionary<string, string> { ["b"] = " 2 ", [" a "] = "x:y", [" "] = "dropped" });
        // Building from the cleaned map in another insertion order gives the identical link.
        Assert.Equal(link, ParamsShareLinkCodec.BuildLink(new Dictionary<string, string> { ["a"] = "x:y", ["b"] = "2" }));

        Assert.True(ParamsShareLinkCodec.TryParseLink(link, out var values, out _));
        Assert.Equal(new Dictionary<string, string> { ["a"] = "x:y", ["b"] = "2" }, values);
    }

    [Theory]
    [InlineData("  ", "Lien vide.")]
    [InlineData("not a link", "Lien invalide.")]
    [InlineData("http://params/?data=e30", "Schema non supporte: http")]
    [InlineData("pelrelor://other?data=e30", "Type de lien non supporte.")]
    [InlineData("pelrelor://params?v=1", "Lien incomplet (payload manquant).")]
    [InlineData("pelrelor://params?data=A", "Payload non decodable")]
    [InlineData("pelrelor://params?data=bm90IGpzb24", "Payload JSON invalide")]
    [InlineData("pelrelor://params?data=bnVsbA", "Payload vide.")]
    public void ShareLinkRefusals(string link, string expectedError)
    {
        Assert.False(ParamsShareLinkCodec.TryParseLink(link, out _, out var error));
        // StartsWith is used because some errors append detail after the fixed text.
        Assert.StartsWith(expectedError, error);
    }

    [Fact]
    public void ShareLinkPayloadRefusals()
    {
        string ErrorOf(string link) => ParamsShareLinkCodec.TryParseLink(link, out _, out var error) ? "accepted" : error;

        // Only version 1 is accepted, a map needs at least one entry, and at least one key must be
        // non-blank.
        Assert.Equal("Version de profil non supportee: 2", ErrorOf("pelrelor://params?data=" + Payload("{\"Version\":2,\"Params\":{\"a\":\"1\"}}")));
        Assert.Equal("Profil sans parametres.", ErrorOf("pelrelor://params?data=" + Payload("{\"Version\":1,\"Params\":{}}")));
        Assert.Equal("Profil sans cles valides.", ErrorOf("pelrelor://params?data=" + Payload("{\"Version\":1,\"Params\":{\" \":\"1\"}}")));
    }

    [Fact]
    public void ParamsFileUpdateKeepsCommentsAndAppendsUnknownKeys()
    {
        var path = Path.Combine(NewRuntimeRoot("# header", "target_lufs :  -18   # cible", "dynamic:true", "", "no separator"), "params.txt");
        // The dictionary ignores case, so TARGET_LUFS matches the file's target_lufs line.
        var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["TARGET_LUFS"] = " -14 ", ["new_key"] = "5" };

        // Two updates applied: one line rewritten and one key appended.
        Assert.Equal(2, ParamsShareLinkCodec.ApplyUpdatesToParamsFile(path, updates));
        // The rewritten line keeps the file's key spelling and its comment but normalises spacing
        // to "key : value"; comment, blank and separator-less lines are left untouched.
        Assert.Equal(["# header", "target_lufs : -14 # cible", "dynamic:true", "", "no separator", "new_key : 5"], File.ReadAllLines(path));
    }

    [Fact]
    public void RuntimeParamsFollowTheCatalogThenOtherKeys()
    {
        var root = NewRuntimeRoot("target_lufs:", "zz_custom: 1", "DYNAMIC: false # off", "aa_extra: x");
        using var runtime = new AgentRuntime(root, new AppSettings());

        var fields = runtime.LoadParamsFields();
        // spotify_volume is absent from the file yet comes first with "2", and the empty
        // target_lufs gets "-18".
        Assert.Equal(new RuntimeParamField("Audio Agent", "spotify_volume", "2"), fields[0]);
        // The file's DYNAMIC value is used under the catalog's lowercase key, with its trailing
        // comment stripped.
        Assert.Equal(new RuntimeParamField("Audio Agent", "dynamic", "false"), fields[1]);
        Assert.Equal(new RuntimeParamField("Audio Agent", "target_lufs", "-18"), fields[3]);
        // Keys outside the catalog come last under "Autres", sorted by name.
        Assert.Equal(
            [new RuntimeParamField("Autres", "aa_extra", "x"), new RuntimeParamField("Autres", "zz_custom", "1")],
            fields.Skip(fields.Count - 2));
        Assert.Single(fields, field => field.Key.Equals("dynamic", StringComparison.OrdinalIgnoreCase));
    }
}
