using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Collections;
using System.Globalization; // Required for Invariant culture parsing
using MibeFen.Views;
using MibeFen.Models;

namespace MibeFen.Services
{
    // ==========================================
    // POKE QUEUE PROCESSOR (Local IPC Queue)
    // ==========================================
    /// <summary>
    /// Processes pending pokes from the PokeQueue database table.
    /// </summary>
    public class PokeQueueProcessor
    {
        private readonly DatabaseManager _dbManager;
        private readonly BindingList<ProcessEntry> _uiProcessEntries;
        private readonly ProcessMonitorService _processMonitor;
        private readonly Action<LogLevel, string, string, Exception?> _logAction;

        public PokeQueueProcessor(
            DatabaseManager dbManager,
            BindingList<ProcessEntry> uiProcessEntries,
            ProcessMonitorService processMonitor,
            Action<LogLevel, string, string, Exception?> logAction)
        {
            _dbManager = dbManager;
            _uiProcessEntries = uiProcessEntries;
            _processMonitor = processMonitor;
            _logAction = logAction;
        }

        /// <summary>
        /// Polls the database for pending requests and processes them.
        /// </summary>
        public void ProcessQueue()
        {
            List<PokeRequest> pendingRequests;

            try
            {
                pendingRequests = _dbManager.GetPendingPokeRequests(10);
            }
            catch (Exception ex)
            {
                _logAction(LogLevel.Error, "Failed to fetch pending requests.", "PokeQueue", ex);
                return;
            }

            if (!pendingRequests.Any()) return;

            foreach (var req in pendingRequests)
            {
                ProcessSingleRequest(req);
            }
        }

        private void ProcessSingleRequest(PokeRequest pokeRequest)
        {
            TcpRequestPayload? payload = null;
            ProcessEntry? targetEntry = null;
            bool success = false;
            string responseMessage = "";

            try
            {
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                };

                // 1. Parse the incoming JSON payload from the database
                try
                {
                    payload = JsonSerializer.Deserialize<TcpRequestPayload>(pokeRequest.RequestPayload, options);
                }
                catch { }

                // Fallback if action was sent at the root level instead of inside JSON
                if (payload != null && string.IsNullOrWhiteSpace(payload.Action))
                {
                    payload.Action = pokeRequest.RequestType;
                }

                if (payload == null || string.IsNullOrWhiteSpace(payload.Action))
                {
                    responseMessage = $"Invalid payload or missing Action.";
                }
                else
                {
                    string targetServer = payload.Server?.Trim() ?? string.Empty;
                    string targetEmail = payload.Email?.Trim() ?? string.Empty;
                    string targetLord = payload.Lordname?.Trim() ?? string.Empty;

                    // 2. Find the existing account in memory
                    lock (_uiProcessEntries)
                    {
                        if (!string.IsNullOrEmpty(targetEmail))
                        {
                            targetEntry = _uiProcessEntries.FirstOrDefault(p =>
                                p.Server.Equals(targetServer, StringComparison.OrdinalIgnoreCase) &&
                                p.Email.Equals(targetEmail, StringComparison.OrdinalIgnoreCase));
                        }

                        if (targetEntry == null && !string.IsNullOrEmpty(targetLord))
                        {
                            targetEntry = _uiProcessEntries.FirstOrDefault(p =>
                                p.Server.Equals(targetServer, StringComparison.OrdinalIgnoreCase) &&
                                ((p.Lordname != null && p.Lordname.Equals(targetLord, StringComparison.OrdinalIgnoreCase)) ||
                                 (p.WindowTitle != null && p.WindowTitle.Equals(targetLord, StringComparison.OrdinalIgnoreCase))));
                        }
                    }

                    // 3. Auto-Add NEW Account Logic
                    if (targetEntry == null)
                    {
                        if (string.IsNullOrWhiteSpace(targetEmail) || targetEmail == "unknown_email")
                        {
                            return;
                        }

                        var currentSettings = SettingsManager.Load();
                        if (currentSettings != null && !currentSettings.EnableAutoAddAccounts)
                        {
                            return;
                        }

                        _logAction(LogLevel.Info, $"[PokeQueue] New Account Discovered! Auto-adding [{targetServer}] {targetLord} ({targetEmail})", "PokeQueue", null);

                        targetEntry = new ProcessEntry
                        {
                            Server = targetServer,
                            Email = targetEmail,
                            Lordname = targetLord,
                            WindowTitle = string.IsNullOrWhiteSpace(targetLord) ? targetEmail : targetLord,
                            Status = "Running",
                            InternalSessionStartTime = DateTime.Now,
                            ImportDate = DateTime.Now,
                            KeepAlive = false,
                            Proxy = true,
                            Autopilot = false
                        };

                        lock (_uiProcessEntries)
                        {
                            _uiProcessEntries.Add(targetEntry);
                        }
                    }

                    string action = payload.Action.ToUpperInvariant();

                    // 4. Execute the Requested Action
                    if (action == "START" || action == "RESTART")
                    {
                        if (targetEntry.Status != "Running")
                        {
                            _logAction(LogLevel.Info, $"PokeQueue: START [{targetEntry.Server}] {targetEntry.Lordname} now.", "PokeQueue", null);
                            _processMonitor.LaunchProcess(targetEntry, null, true);
                        }
                        else if (targetEntry.ProcessId.HasValue)
                        {
                            WindowHelper.BringProcessToFront(targetEntry.ProcessId.Value);
                        }
                        success = true;
                    }
                    else if (action == "STOP")
                    {
                        targetEntry.NextRunDate = null;

                        if (targetEntry.ProcessId.HasValue)
                        {
                            _logAction(LogLevel.Info, $"PokeQueue: STOP [{targetEntry.Server}] {targetEntry.Lordname} now.", "PokeQueue", null);
                            _processMonitor.KillProcessById(targetEntry.ProcessId.Value, "Poke Stop");
                            targetEntry.ProcessId = null;
                        }

                        targetEntry.Status = "Stopped";
                        success = true;
                    }
                    else if (action == "UPDATE")
                    {
                        targetEntry.LastSeen = DateTime.Now;
                        if (targetEntry.Status != "Running") targetEntry.Status = "Running";

                        if (payload.NEATO_Note != null) targetEntry.NEATO_Note = payload.NEATO_Note;
                        if (payload.Password != null) targetEntry.Password = payload.Password;
                        if (payload.Lordname != null)
                        {
                            targetEntry.Lordname = payload.Lordname;
                            if (string.IsNullOrWhiteSpace(targetEntry.WindowTitle)) targetEntry.WindowTitle = payload.Lordname;
                        }
                        if (payload.Delay != null) targetEntry.Delay = payload.Delay;
                        if (payload.WindowTitle != null) targetEntry.WindowTitle = payload.WindowTitle;
                        if (payload.Proxy.HasValue) targetEntry.Proxy = payload.Proxy.Value;
                        if (payload.AdditionalArguments != null) targetEntry.AdditionalArguments = payload.AdditionalArguments;
                        if (payload.KeepAlive.HasValue) targetEntry.KeepAlive = payload.KeepAlive.Value;
                        if (payload.SortOrder.HasValue) targetEntry.SortOrder = payload.SortOrder.Value;
                        if (payload.ExecutableName != null) targetEntry.ExecutableName = payload.ExecutableName;
                        if (payload.ExecutablePath != null) targetEntry.ExecutablePath = payload.ExecutablePath;
                        if (payload.PrependGoals != null) targetEntry.PrependGoals = payload.PrependGoals;
                        if (payload.AppendGoals != null) targetEntry.AppendGoals = payload.AppendGoals;
                        if (payload.RunScriptPath != null) targetEntry.RunScriptPath = payload.RunScriptPath;
                        if (payload.Alliance != null) targetEntry.Alliance = payload.Alliance;
                        if (payload.FaceUrl != null)
                        {
                            string adjustedFaceUrl = payload.FaceUrl.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                                ? Path.ChangeExtension(payload.FaceUrl, ".png")
                                : payload.FaceUrl;
                            targetEntry.FaceUrl = adjustedFaceUrl;
                        }

                        success = true;
                    }
                    else if (action == "ACCOUNT_HARVEST")
                    {
                        _logAction(LogLevel.Info, $"Processing Account Harvest for [{targetEntry.Server}] {targetEntry.Lordname}. Cities: {payload.Cities?.Count ?? 0}, Heroes: {payload.Heroes?.Count ?? 0}", "PokeQueue", null);

                        targetEntry.LastSeen = DateTime.Now;
                        if (targetEntry.Status != "Running") targetEntry.Status = "Running";
                        if (payload.NEATO_Note != null) targetEntry.NEATO_Note = payload.NEATO_Note;
                        if (!string.IsNullOrWhiteSpace(payload.Alliance)) targetEntry.Alliance = payload.Alliance;

                        // Hand the harvested payload to the database manager
                        _dbManager.ProcessAccountHarvest(payload);

                        success = true;
                    }
                    else
                    {
                        responseMessage = $"Unknown Action: {action}";
                    }

                    if (success)
                    {
                        _dbManager.AddOrUpdateAccount(targetEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                responseMessage = $"Error: {ex.Message}";
                _logAction(LogLevel.Error, responseMessage, "PokeQueue", ex);
            }
            finally
            {
                // 5. Mark the database request as Completed or Failed
                _dbManager.UpdatePokeRequestStatus(pokeRequest.Id, success ? "Completed" : "Failed", responseMessage);
            }
        }
    }
}
