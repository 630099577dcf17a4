/*
 * Immutable record holding whether a calendar feed is enabled, plus its addresses and creation
 * time.
 */
using System;

namespace Jiaowu.Api.Controllers
{
    public sealed record PersonalCalendarSubscriptionResponse(bool IsEnabled, string? FeedUrl, string? FeedPath, string? WebcalUrl, DateTime? CreatedAt);
}
