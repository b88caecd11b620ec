/*
 * Runs a background scheduling loop that drives work from scheduled-task rows in the database.
 * Start launches the loop; after a 10-second delay it seeds default tasks, then every 10 seconds
 * it fetches due tasks. Each due task either runs a local action (queue cleanup, light or full
 * backup) or is queued as a command for its server, after which its next run is moved forward by
 * its interval. Start must run before Stop does anything useful, because both methods share _cts
 * and _runnerTask.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MibeFen.Models;

namespace MibeFen.Services
{
    public class CronSchedulerService : IDisposable
    {
        private readonly DatabaseManager _db;
        private readonly Action<LogLevel, string, string, Exception> _logger;
        
        /// <summary>
        /// Set only by Start; Stop and Dispose use ?. so they do nothing harmful if Start was never
        /// called.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _runnerTask;

        public CronSchedulerService(DatabaseManager db, Action<LogLevel, string, string, Exception> logger)
        {
            _db = db;
            _logger = logger;
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            _runnerTask = Task.Run(() => RunLoop(_cts.Token), _cts.Token);
            _logger(LogLevel.Info, "[Cron] DB-Driven Swarm Scheduler online.", "Cron", null);
        }

        private async Task RunLoop(CancellationToken token)
        {
            // Cancellation during this first delay throws out of RunLoop before any seeding
            // happens.
            await Task.Delay(10000, token);
            // A seeding failure is logged and the polling loop still runs.
            try { SeedDefaultJobsIfEmpty(); } catch (Exception ex) { _logger(LogLevel.Error, "[Cron] Failed to seed default jobs.", "Cron", ex); }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    var dueTasks = _db.GetDueScheduledTasks();
                    
                    foreach (var job in dueTasks)
                    {
                        // Checked between jobs, so on shutdown the remaining due jobs keep their
                        // old next-run time.
                        if (token.IsCancellationRequested) break;

                        if (job.Action.Equals("CLEANUP_QUEUE", StringComparison.OrdinalIgnoreCase))
                        {
                            _db.CleanupPokeNeatoQueue(1);
                        }
                        else if (job.Action.Equals("BACKUP_LIGHT", StringComparison.OrdinalIgnoreCase) || 
                                 job.Action.Equals("AUTO_BACKUP", StringComparison.OrdinalIgnoreCase))
                        {
                            BackupService.CreateDailyLightBackupAsync();
                        }
                        else if (job.Action.Equals("BACKUP_FULL", StringComparison.OrdinalIgnoreCase))
                        {
                            BackupService.CreateSilentFullBackupAsync(SettingsManager.Load());
                        }
                        else
                        {
                            // Any action not handled above becomes a queued command for the job's
                            // server; a null scope becomes "ANY" and a null payload becomes "".
                            _db.QueueCommand(job.Server, job.TargetScope ?? "ANY", job.Action, job.Payload ?? "");
                        }

                        // The next run is measured from now, not from the previous due time: a
                        // 60-minute job dispatched 3 minutes late next runs 60 minutes after
                        // dispatch, so lateness carries forward.
                        var nextRun = DateTime.UtcNow.AddMinutes(job.IntervalMinutes);
                        _db.UpdateScheduledTaskNextRun(job.Id, nextRun);

                        _logger(LogLevel.Debug, $"[Cron] Dispatched {job.Action} for {job.Server}. Next run: {nextRun.ToLocalTime()}", "Cron", null);
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the rest of this batch, and the failing job's next run is
                    // not moved, but the loop keeps polling.
                    _logger(LogLevel.Error, "[Cron] Scheduler encountered an error.", "Cron", ex);
                }

                await Task.Delay(TimeSpan.FromSeconds(10), token);
            }
        }

        /// <summary>
        /// System tasks use intervals of 60, 1440 and 10080 minutes (an hour, a day, a week), with
        /// first runs staggered 2, 15 and 30 minutes out.
        /// </summary>
        private void SeedDefaultJobsIfEmpty()
        {
            var now = DateTime.UtcNow;

            if (!_db.HasScheduledTasks("SYSTEM"))
            {
                _db.AddScheduledTask("SYSTEM", "CLEANUP_QUEUE", "", 60, now.AddMinutes(2), "ANY");
                _db.AddScheduledTask("SYSTEM", "BACKUP_LIGHT", "", 1440, now.AddMinutes(15), "ANY");
                _db.AddScheduledTask("SYSTEM", "BACKUP_FULL", "", 10080, now.AddMinutes(30), "ANY");
                _logger(LogLevel.Info, "[Cron] Seeded Global System Tasks.", "Cron", null);
            }
            else
            {
                // Action names are uppercased before comparison, so an existing row stored as
                // "backup_light" counts as present and is not duplicated.
                var existingTasks = _db.GetAllScheduledTasks()
                    .Where(t => t.Server.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
                    .Select(t => t.Action.ToUpper())
                    .ToList();

                if (!existingTasks.Contains("CLEANUP_QUEUE")) _db.AddScheduledTask("SYSTEM", "CLEANUP_QUEUE", "", 60, now.AddMinutes(2), "ANY");
                if (!existingTasks.Contains("BACKUP_LIGHT")) _db.AddScheduledTask("SYSTEM", "BACKUP_LIGHT", "", 1440, now.AddMinutes(15), "ANY");
                if (!existingTasks.Contains("BACKUP_FULL")) _db.AddScheduledTask("SYSTEM", "BACKUP_FULL", "", 10080, now.AddMinutes(30), "ANY");
            }

            var servers = _db.GetAllAccounts().Select(a => a.Server.ToLower()).Distinct().Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

            foreach (var s in servers)
            {
                // A server gets the defaults only if it has no tasks at all; one with even a
                // single task gets nothing added.
                if (!_db.HasScheduledTasks(s))
                {
                    _db.AddScheduledTask(s, "UPDATE_PRESTIGE", "", 60, now.AddMinutes(5), "ANY");
                    
                    for (int st = 1; st <= 16; st++)
                    {
                        // Integer math spreads the 16 state scans over the 360-minute interval:
                        // state 1 at 0 minutes, state 2 at 22 (22.5 truncated), state 16 at 337.
                        int offset = (st - 1) * 360 / 16;
                        _db.AddScheduledTask(s, "SCAN_STATE", st.ToString(), 360, now.AddMinutes(offset), "ANY");
                    }
                    _logger(LogLevel.Info, $"[Cron] Injected default schedule for {s}.", "Cron", null);
                }
            }
        }

        /// <summary>
        /// Waits at most 2 seconds for the loop to finish and ignores any exception from it,
        /// including the cancellation.
        /// </summary>
        public void Stop()
        {
            _cts?.Cancel();
            try { _runnerTask?.Wait(2000); } catch { }
            _logger(LogLevel.Info, "[Cron] Swarm Scheduler offline.", "Cron", null);
        }

        /// <summary>
        /// Stop runs first so the loop has seen the cancel before the token source is disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _cts?.Dispose();
        }
    }
}
