/*
 * Records sent with each feed poll or room post, carrying the application id, token and epoch;
 * IncludeRooms defaults to true and Points to 1.
 */
namespace JalteTo.Core.Community;

// Request objects for CommunityClient calls.

public sealed record FeedRequest(
    string ApplicationId, string Token, long Epoch, string? Cursor,
    string? SubscriptionId, List<string> Tickers, bool IncludeRooms = true);

public sealed record RoomPostRequest(
    string ApplicationId, string Token, long Epoch, string Room, string Text,
    int Points = 1, string? Cube = null, string? Setup = null);
