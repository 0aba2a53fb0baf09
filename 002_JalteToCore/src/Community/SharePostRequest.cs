/*
 * Carries a user's request to post an item to the shared library.
 */
namespace JalteTo.Core.Community;

public sealed record SharePostRequest(string ApplicationId, string Token, long Epoch, string Kind, string Name, string Description, string Payload, string? Results = null);
