/*
 * Declares immutable records for self-update status, a staged update's identifier and version, and
 * the outcome of a finished update.
 */
using System;
namespace QuaviNo.Launcher {
public sealed record LauncherSelfUpdateStatus(LauncherSelfUpdateState State,string Message,string? Version=null,LauncherSelfUpdateStage? StagedUpdate=null);
public sealed record LauncherSelfUpdateStage(string StageId,string Version);
public sealed record LauncherSelfUpdateResult(bool Success,string Message,string Version,DateTimeOffset CompletedUtc);
}
