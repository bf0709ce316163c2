/*
 * Lists the kinds of IPC message, most paired with a matching Response member. Values are numbered
 * from zero in declaration order, so inserting or reordering members shifts the number of every
 * later member wherever numeric values are stored or exchanged.
 */
using System.Text.Json.Serialization;

namespace Zaldelin.Shared.IPC;

public enum IpcCommand
{
    Ping,
    Pong,
    StatusRequest,
    StatusResponse,
    ToggleTracking,
    ToggleTrackingResponse,
    StartTracking,
    StopTracking,
    LoggedUserInfo,
    LoggedUserInfoResponse,
    SaveUserInfo,
    SaveUserInfoResponse,
    LoggedUserSettings,
    LoggedUserSettingsResponse,
    LoggedUserSettingsAPI,
    LoggedUserSettingsAPIResponse,
    SaveUserSettings,
    SaveUserSettingsResponse,
    SetCypherPass,
    UserByEmail,
    UserByEmailResponse,
    UpdateUserAutoLog,
    PatchUserEncryptionPass,
    PatchUserLanguage,
    SyncNow,
    SyncNowResponse,
    DaemonVersionInfo,
    DaemonVersionInfoResponse,
    Shutdown,
    ShutdownResponse,
    InsertManualLog,
    InsertManualLogResponse,
    DashboardTimerInfo,
    DashboardTimerInfoResponse,
    DashboardGetDailyEventList,
    DashboardGetDailyEventListResponse,
    SkipVersion,
}
