/*
 * Keeps the terminal's cloud connection up from a worker that reruns on LoopInterval, five
 * minutes. Each Elapsed run reads the device GUID, waits quietly while it is empty, drops the
 * connection when the GUID differs from the last connected one, and connects when not connected.
 * In WithMq mode a live connection is also tested with a "ping" task; only an offline marker in a
 * failed task leads to disconnect and reconnect. After each successful connect the
 * Organization.Key attribute is pushed and, once per GUID, the optional first-connected callback
 * runs.
 */
using System;
using System.Threading;
using Awesome.Worker.Base;
using Newtonsoft.Json.Linq;
using Serilog;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;
using App.Helpers;
using App.Interfaces;
using App.Models;

namespace App.Workers
{
    /// <summary>
    /// Периодически проверяет и поддерживает подключение к облаку.
    /// При неготовом контексте устройства ожидает без обращения к облаку.
    /// </summary>
    public sealed class TerminalConnectLoopWorker : BaseWorker
    {
        private const string PingMethod = "ping";

        private static readonly TimeSpan LoopInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan EmptyGuidLogInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Used twice: as the ping task's expiry passed to CreateTaskAsync and as the count of
        /// one-second polls in ResolvePingTaskStatus, so both span about 60 seconds.
        /// </summary>
        private static readonly int PingRelativeExpirationSeconds = 60;

        private readonly ITerminalService _terminalService;
        private readonly IDeviceService _deviceService;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Decides both which connect call AttemptConnect uses and whether a live connection is
        /// pinged; outside WithMq no ping is ever made.
        /// </summary>
        private readonly TerminalConnectMode _mode;
        private readonly Action _onFirstConnected;

        /// <summary>
        /// GUID of the last confirmed connect; Guid.Empty means none yet, which the change check in
        /// Elapsed skips.
        /// </summary>
        private Guid _lastConnectedGuid = Guid.Empty;
        /// <summary>
        /// Last posted ping task, re-read at the start of the next health check; cleared on each
        /// disconnect so a task from the old connection is not judged again.
        /// </summary>
        private Guid? _lastPingTaskId;
        private DateTime _lastEmptyGuidLogUtc = DateTime.MinValue;
        /// <summary>
        /// Reset when the GUID changes, so the callback can run again for the new GUID.
        /// </summary>
        private bool _firstConnectedHandled;

        public TerminalConnectLoopWorker(
            ITerminalService terminalService,
            IDeviceService deviceService,
            IConfigurationService configurationService,
            ILogger logger,
            TerminalConnectMode mode,
            Action onFirstConnected = null)
            : base("TerminalConnectLoopWorker", LoopInterval, false, logger)
        {
            _terminalService = terminalService;
            _deviceService = deviceService;
            _configurationService = configurationService;
            _mode = mode;
            _onFirstConnected = onFirstConnected;

            // The first check runs synchronously here, before Start, so constructing the worker
            // can block for a full connect attempt.
            Elapsed();
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                var deviceGuid = _deviceService.TryGetDeviceGuid();
                if (deviceGuid == Guid.Empty)
                {
                    LogContextUnavailable();
                    return;
                }

                // Only a change from a real earlier GUID counts. The ping id and first-connected
                // flag are reset with the disconnect so neither carries over to the new GUID.
                if (_lastConnectedGuid != Guid.Empty && deviceGuid != _lastConnectedGuid)
                {
                    Logger.Information(
                        "[TerminalConnectLoopWorker] Device GUID changed from {PreviousGuid} to {CurrentGuid}; forcing cloud reconnect",
                        _lastConnectedGuid, deviceGuid);
                    _terminalService.Disconnect();
                    _firstConnectedHandled = false;
                    _lastPingTaskId = null;
                }

                if (_terminalService.IsConnected)
                {
                    if (_mode == TerminalConnectMode.WithMq)
                    {
                        // TerminalOffline drops the connection and falls through to
                        // AttemptConnect; Healthy and CheckInconclusive end the run, so a server
                        // or request error never forces a reconnect.
                        switch (EvaluateConnectionHealth())
                        {
                            case PingHealthOutcome.TerminalOffline:
                                Logger.Warning(
                                    "[TerminalConnectLoopWorker] Terminal offline by ping; cloud reconnect scheduled");
                                _terminalService.Disconnect();
                                _lastPingTaskId = null;
                                // Ниже — одно AttemptConnect в этом же Elapsed (ping fail), без отдельного worker.
                                break;
                            case PingHealthOutcome.CheckInconclusive:
                                Logger.Warning(
                                    "[TerminalConnectLoopWorker] Ping health check inconclusive (server/request error); reconnect skipped");
                                return;
                            case PingHealthOutcome.Healthy:
                                return;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                AttemptConnect(deviceGuid);
            }
            catch (Exception e)
            {
                // Exceptions from the blocking calls below land here and are logged instead of
                // leaving the run.
                Logger.Error(e, "[TerminalConnectLoopWorker] {Message}", e.Message);
            }
        }

        /// <summary>
        /// GetAwaiter().GetResult() blocks and rethrows the original exception, not an
        /// AggregateException, into Elapsed's catch.
        /// </summary>
        private void AttemptConnect(Guid deviceGuid)
        {
            Logger.Information(
                "[TerminalConnectLoopWorker] Cloud connect attempt started: deviceGuid={DeviceGuid} mode={Mode}",
                deviceGuid, _mode);

            if (_mode == TerminalConnectMode.WithMq)
            {
                _terminalService.ConnectWithMqAsync().GetAwaiter().GetResult();
            }
            else
            {
                _terminalService.ConnectAsync().GetAwaiter().GetResult();
            }

            // Success is judged by IsConnected after the call, not by the call completing; on
            // failure no state changes and the GUID stays unrecorded.
            if (!_terminalService.IsConnected)
            {
                Logger.Warning(
                    "[TerminalConnectLoopWorker] Cloud connect failed; next attempt on worker interval ({Minutes} minutes)",
                    LoopInterval.TotalMinutes);
                return;
            }

            if (_lastConnectedGuid != deviceGuid)
            {
                Logger.Information(
                    "[TerminalConnectLoopWorker] Terminal service connected with DeviceGuid {DeviceGuid}",
                    deviceGuid);
            }

            // Set only after a confirmed connect, so a failed attempt leaves the previous GUID for
            // the change check in Elapsed.
            _lastConnectedGuid = deviceGuid;

            // The push catches its own errors, so a failed push never stops the callback.
            PushOrganizationKeyAttributes();
            HandleFirstConnected();
        }

        /// <summary>
        /// Исход проверки живости терминала: сначала предыдущий ping-task, затем новый ping.
        /// </summary>
        private PingHealthOutcome EvaluateConnectionHealth()
        {
            Logger.Information("[TerminalConnectLoopWorker] Ping health check started");

            // Only an offline failure of the previous task counts; if it is lost, succeeded, still
            // pending or failed otherwise, a new ping is posted.
            if (_lastPingTaskId.HasValue)
            {
                var previous = TryGetPingTask(_lastPingTaskId.Value);
                if (IsTerminalOfflineFailure(previous))
                {
                    Logger.Warning(
                        "[TerminalConnectLoopWorker] Previous ping task {TaskId} failed with terminal offline: {@Result}",
                        previous.Id, previous.Result);
                    return PingHealthOutcome.TerminalOffline;
                }
            }

            var posted = TryCreatePingTask();
            if (posted == null)
            {
                Logger.Warning(
                    "[TerminalConnectLoopWorker] Ping task POST failed or returned no task; health check inconclusive");
                return PingHealthOutcome.CheckInconclusive;
            }

            // Stored before evaluation, so even if polling times out the next run re-reads this
            // task and can catch a late offline result.
            _lastPingTaskId = posted.Id;
            return EvaluatePostedTask(posted, source: PingMethod);
        }

        /// <summary>
        /// Any exception becomes null, which EvaluateConnectionHealth reports as inconclusive.
        /// </summary>
        private TerminalTask TryCreatePingTask()
        {
            try
            {
                return _terminalService
                    .CreateTaskAsync(
                        PingMethod,
                        new EmptyTaskPayload(),
                        PingRelativeExpirationSeconds)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (Exception e)
            {
                Logger.Warning(e, "[TerminalConnectLoopWorker] Ping task POST exception: {Message}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Exceptions become null: inconclusive during polling, ignored in the previous-task check.
        /// </summary>
        private TerminalTask TryGetPingTask(Guid taskId)
        {
            try
            {
                return _terminalService.GetTaskAsync(taskId).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Logger.Warning(
                    e,
                    "[TerminalConnectLoopWorker] Ping task GET exception for {TaskId}: {Message}",
                    taskId, e.Message);
                return null;
            }
        }

        /// <summary>
        /// The offline check must precede the generic Error check because both match status Error.
        /// Only a task still in New is polled further; any other status is inconclusive.
        /// </summary>
        private PingHealthOutcome EvaluatePostedTask(TerminalTask postedTask, string source)
        {
            if (postedTask == null)
            {
                Logger.Warning(
                    "[TerminalConnectLoopWorker] {Source}: task unavailable (HTTP/server error); check inconclusive",
                    source);
                return PingHealthOutcome.CheckInconclusive;
            }

            if (postedTask.Status == TerminalTaskStatus.Success)
            {
                Logger.Information(
                    "[TerminalConnectLoopWorker] {Source}: ping task {TaskId} succeeded (status=Success)",
                    source, postedTask.Id);
                return PingHealthOutcome.Healthy;
            }

            if (IsTerminalOfflineFailure(postedTask))
            {
                Logger.Warning(
                    "[TerminalConnectLoopWorker] {Source}: ping task {TaskId} failed with terminal offline: {@Result}",
                    source, postedTask.Id, postedTask.Result);
                return PingHealthOutcome.TerminalOffline;
            }

            if (postedTask.Status == TerminalTaskStatus.Error)
            {
                Logger.Warning(
                    "[TerminalConnectLoopWorker] {Source}: ping task {TaskId} failed without offline marker: {@Result}",
                    source, postedTask.Id, postedTask.Result);
                return PingHealthOutcome.CheckInconclusive;
            }

            if (postedTask.Status != TerminalTaskStatus.New)
            {
                Logger.Warning(
                    "[TerminalConnectLoopWorker] {Source}: ping task {TaskId} unexpected status {Status}",
                    source, postedTask.Id, postedTask.Status);
                return PingHealthOutcome.CheckInconclusive;
            }

            return ResolvePingTaskStatus(postedTask);
        }

        /// <summary>
        /// Короткий опрос статуса ping-task: Success, Error+offline, New до таймаута.
        /// </summary>
        private PingHealthOutcome ResolvePingTaskStatus(TerminalTask posted)
        {
            // Unlike EvaluatePostedTask, any status other than Success or Error keeps polling.
            // Each pass checks the task, sleeps one second and fetches it again, so a check can
            // block the worker about a minute; entering with a New task, the first pass only waits
            // and fetches.
            var current = posted;
            for (var attempt = 0; attempt < PingRelativeExpirationSeconds; attempt++)
            {
                if (current.Status == TerminalTaskStatus.Success)
                {
                    Logger.Information(
                        "[TerminalConnectLoopWorker] Ping task {TaskId} succeeded after GET poll (status=Success)",
                        current.Id);
                    return PingHealthOutcome.Healthy;
                }

                if (IsTerminalOfflineFailure(current))
                {
                    Logger.Warning(
                        "[TerminalConnectLoopWorker] Ping task {TaskId} failed with terminal offline after GET poll: {@Result}",
                        current.Id, current.Result);
                    return PingHealthOutcome.TerminalOffline;
                }

                if (current.Status == TerminalTaskStatus.Error)
                {
                    Logger.Warning(
                        "[TerminalConnectLoopWorker] Ping task {TaskId} failed without offline marker after GET poll: {@Result}",
                        current.Id, current.Result);
                    return PingHealthOutcome.CheckInconclusive;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));

                var next = TryGetPingTask(current.Id);
                if (next == null)
                {
                    Logger.Warning(
                        "[TerminalConnectLoopWorker] Ping task {TaskId} GET failed on attempt {Attempt}; check inconclusive",
                        current.Id, attempt + 1);
                    return PingHealthOutcome.CheckInconclusive;
                }

                current = next;
            }

            // Reached when no pass saw Success or Error; the connection is left as it is.
            Logger.Warning(
                "[TerminalConnectLoopWorker] Ping task {TaskId} poll timed out in status {Status}; check inconclusive",
                current.Id, current.Status);
            return PingHealthOutcome.CheckInconclusive;
        }

        /// <summary>Маркер «offline» в Result при status=Error.</summary>
        private static bool IsTerminalOfflineFailure(TerminalTask task)
        {
            // Example: status Error with Result {"message":"Terminal OFFLINE"} matches, case
            // ignored; Error with "timeout" or no message does not, nor does null or any non-Error
            // task.
            if (task == null || task.Status != TerminalTaskStatus.Error)
            {
                return false;
            }

            var message = ExtractResultMessage(task.Result);
            return !string.IsNullOrWhiteSpace(message)
                && message.IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Strings are searched as they are; a JObject gives its message property, null when
        /// absent. A result that does not serialize to a JSON object, such as a JArray or a number,
        /// makes FromObject throw ArgumentException, and its whole ToString text is searched
        /// instead.
        /// </summary>
        private static string ExtractResultMessage(object result)
        {
            if (result == null)
            {
                return null;
            }

            if (result is string text)
            {
                return text;
            }

            if (result is JObject json)
            {
                return json["message"]?.ToString();
            }

            try
            {
                var obj = JObject.FromObject(result);
                return obj["message"]?.ToString();
            }
            catch (Exception exception) when (exception is Newtonsoft.Json.JsonException || exception is ArgumentException)
            {
                return result.ToString();
            }
        }

        private void PushOrganizationKeyAttributes()
        {
            try
            {
                // Sent synchronously, unlike the background push made on save; a failure is logged
                // and leaves the connection in place.
                var organization = OrganizationKeyHelper.ResolveValue(_configurationService.Get());
                _terminalService.UpdateAttributesAsync(new[]
                {
                    new UpdateAttributeBody
                    {
                        Key = "Organization.Key",
                        Value = organization
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Logger.Error(e, "[TerminalConnectLoopWorker] Failed to push Organization.Key: {Message}", e.Message);
            }
        }

        private void LogContextUnavailable()
        {
            // UtcNow keeps the throttle clear of time-zone and daylight-saving shifts. Example: a
            // warning at 10:00:00, then calls at 10:00:30 and 10:01:00 log only at 10:01:00.
            var now = DateTime.UtcNow;
            if (now - _lastEmptyGuidLogUtc < EmptyGuidLogInterval)
            {
                return;
            }

            _lastEmptyGuidLogUtc = now;
            Logger.Warning(
                "[TerminalConnectLoopWorker] Device context GUID is not available; cloud connect deferred (local updater work continues)");
        }

        private void HandleFirstConnected()
        {
            if (_firstConnectedHandled || _onFirstConnected == null)
            {
                return;
            }

            // The flag is set before the call, so a callback that throws is not retried on later
            // connects with the same GUID.
            _firstConnectedHandled = true;

            try
            {
                _onFirstConnected();
            }
            catch (Exception e)
            {
                Logger.Error(e, "[TerminalConnectLoopWorker] onFirstConnected failed: {Message}", e.Message);
            }
        }

        private enum PingHealthOutcome
        {
            Healthy = 0,
            TerminalOffline = 1,
            CheckInconclusive = 2
        }
    }
}
