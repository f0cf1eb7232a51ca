/*
 * Checks RoomInvite links in both directions: the link CreateLink makes parses back to the same
 * server and room, malformed links parse to null, and a 95-character limit holds for both. The
 * Cyrillic room name still gives an ASCII link.
 */
using SyroTro.Native.Services;

namespace SyroTro.Native.Tests;

public sealed class RoomInviteTests
{
    [Fact]
    public void ParseReadsTheLinkTheMenuCopies()
    {
        var link = RoomInvite.CreateLink(new Uri("https://rooms.example:8443/"), "общий зал");

        var invite = RoomInvite.Parse(link);

        Assert.True(System.Text.Ascii.IsValid(link));
        Assert.Equal(new RoomInvite(new Uri("https://rooms.example:8443/"), "общий зал"), invite);
    }

    [Theory]
    [InlineData("https://rooms.example/lobby")]
    [InlineData("syrotro://rooms.example/")]
    [InlineData("syrotro://rooms.example/lobby/extra")]
    [InlineData("syrotro://rooms.example/lobby?join=1")]
    [InlineData("syrotro://user@rooms.example/lobby")]
    [InlineData("syrotro://rooms.example/lobbý")]
    [InlineData("lobby")]
    public void ParseRefusesMalformedLinks(string link) => Assert.Null(RoomInvite.Parse(link));

    [Fact]
    public void LinksLongerThanThePipeTakesAreNeitherMadeNorRead()
    {
        var server = new Uri("https://rooms.example/");
        // The prefix is 24 characters, so padding to 95 makes the longest accepted link. One more
        // character is refused.
        var longest = "syrotro://rooms.example/" + new string('a', 95 - "syrotro://rooms.example/".Length);

        Assert.NotNull(RoomInvite.Parse(longest));
        Assert.Null(RoomInvite.Parse(longest + "a"));
        // 24 + 72 = 96 characters, one past the limit, so no link is made.
        Assert.Null(RoomInvite.CreateLink(server, new string('a', 72)));
    }
}
