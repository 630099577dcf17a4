/*
 * App-update enums numbered from 0: Production, Android and Draft are each default.
 */
namespace Jiaowu.Api.Domain.System;

public enum AppUpdateChannel
{
    Production = 0,
    Staging = 1,
}

public enum AppUpdatePlatform
{
    Android = 0,
    Ios = 1,
}

public enum AppUpdateReleaseStatus
{
    Draft = 0,
    Published = 1,
    Archived = 2,
}
