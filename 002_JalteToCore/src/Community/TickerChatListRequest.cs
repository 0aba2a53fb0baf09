/*
 * Bundles an application id, a token, an epoch and a ticker into one immutable value.
 */
using System;

namespace JalteTo.Core.Community;

public sealed record TickerChatListRequest(string ApplicationId, string Token, long Epoch, string Ticker);
