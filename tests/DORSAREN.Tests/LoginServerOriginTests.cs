using DORSAREN.Network;
using Xunit;

namespace DORSAREN.Tests;

// Login: the local account folder and the token salt are keyed by the server's origin.
public class LoginServerOriginTests
{
    [Fact]
    public void HttpBaseUrlAndRoomWebSocketUrlOfOneServerGiveOneOrigin()
    {
        Assert.Equal("http://game.example:20290", ServerOriginNormalizer.FromHttpUrl("http://Game.Example:20290/api/login?x=1"));
        Assert.Equal("http://game.example:20290", ServerOriginNormalizer.FromWsUrl("ws://game.example:20290/ws"));
        Assert.Equal("https://game.example", ServerOriginNormalizer.FromWsUrl("wss://game.example:443/ws"));
        Assert.True(ServerOriginNormalizer.AreSameOrigin("http://game.example:20290/", "ws://GAME.example:20290/ws"));
    }

    [Fact]
    public void BlankUrlGivesNoOriginAndIsNeverTheSameOrigin()
    {
        Assert.Null(ServerOriginNormalizer.FromHttpUrl("  "));
        Assert.Null(ServerOriginNormalizer.FromWsUrl(null));
        Assert.False(ServerOriginNormalizer.AreSameOrigin("", null));
    }

    [Fact]
    public void AccountFolderNameRoundTripsAndRejectsOtherShapes()
    {
        var name = ServerOriginNormalizer.BuildOriginAccountDirName("http://game.example:20290", 42);
        Assert.True(ServerOriginNormalizer.IsValidOriginAccountDirName(name));
        Assert.False(ServerOriginNormalizer.IsValidOriginAccountDirName(name.Replace("_acct_42", "_acct_0")));
        Assert.False(ServerOriginNormalizer.IsValidOriginAccountDirName(name.ToUpperInvariant()));
    }

    [Fact]
    public void PlayerRoomUrlRefusesTheGmPortAndOtherSchemes()
    {
        Assert.False(ServerOriginNormalizer.TryValidatePlayerWsUrl("ws://game.example:8080/ws", out _));
        Assert.False(ServerOriginNormalizer.TryValidatePlayerWsUrl("http://game.example:20290", out _));
        Assert.True(ServerOriginNormalizer.TryValidatePlayerWsUrl("ws://game.example:20290/ws", out var reason));
        Assert.Null(reason);
    }
}
