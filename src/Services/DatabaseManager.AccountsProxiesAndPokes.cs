/*
 * Persists and reads rows of an SQLite database through one shared connection, covering game
 * accounts, proxy addresses and a queue of PokeNEATO requests, and also builds per-server
 * connection strings. Each method here that runs a command first takes _dbLock, so calls from
 * several threads use _connection one at a time. AddProxy calls GetProxyByAddress while already
 * holding that lock, which works because a C# lock is re-entrant on the same thread.
 * MapReaderToAccount, MapReaderToProxyEntry and MapReaderToPokeRequest turn each result row into a
 * model object, and the account and proxy mappers fall back to defaults for missing or NULL
 * columns. Two cleanup methods trim the PokeNEATO table by age and may VACUUM the file, and
 * Dispose closes the shared connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using MibeFen.Models;
using System.Linq;
using System.Text;
using System.Data; // Required for ConnectionState
using MibeFen; // Added for AppPaths access


namespace MibeFen.Services {
    public partial class DatabaseManager : IDisposable {

        /// <summary>
        /// Writes the editable columns of each account back to its row by Id inside one
        /// transaction. The batch is committed together at the end; if a command throws, the
        /// transaction is disposed uncommitted and none of the updates are kept. Server and Email
        /// are not written, so those columns stay as they were, and an Id with no matching row
        /// changes nothing and raises no error.
        /// </summary>
        public void UpdateMultipleAccounts(IEnumerable<ProcessEntry> accounts) {
            // A null or empty sequence returns before the lock is taken, so no transaction is
            // opened for it.
            if (accounts == null || !accounts.Any()) return;

            lock (_dbLock) {
                using (var transaction = _connection.BeginTransaction()) {
                    foreach (var account in accounts) {
                        // SAFEGUARD: Prevent saving records with empty emails
                        if (string.IsNullOrWhiteSpace(account.Email) || account.Email == "unknown_email") {
                            // A blank email and the literal "unknown_email" both count as empty
                            // here; the entry is reported on the console and skipped while the
                            // rest of the batch is still written.
                            System.Console.WriteLine($"[DB BLOCKED] UpdateMultiple Prevented saving empty email for Server: {account.Server}");
                            continue;
                        }

                        // A new command per account keeps each entry's parameters separate, so
                        // values from one account cannot carry over to the next.
                        using (var cmd = _connection.CreateCommand()) {
                            cmd.CommandText = @"
                    UPDATE Accounts SET 
                        ExecutableName = $executableName, 
                        Password = $password, 
                        Lordname = $lordname,
                        Delay = $delay, 
                        WindowTitle = $windowTitle, 
                        Proxy = $proxy, 
                        AutoPilot = $autopilot,
                        AdditionalArguments = $additionalArguments,
                        KeepAlive = $keepAlive, 
                        Status = $status, 
                        ProcessId = $processId, 
                        LastLaunched = $lastLaunched, 
                        LastSeen = $lastSeen,
                        ExecutablePath = $executablePath, 
                        NEATO_Note = $neatoNote, 
                        FullCommandLine = $fullCommandLine, 
                        SortOrder = $sortOrder,
                        NextRunDate = $nextRunDate,
                        FaceUrl = $faceUrl, 
                        Notes = $notes, 
                        PrependGoals = $prependGoals, 
                        AppendGoals = $appendGoals,
                        Alliance = $alliance
                    WHERE Id = $id;";

                            // Id is the only row selector; an account whose Id is 0 or not in the
                            // table updates nothing.
                            cmd.Parameters.AddWithValue("$id", account.Id);
                            // Null text fields are bound as DBNull so the column is set to SQL
                            // NULL.
                            cmd.Parameters.AddWithValue("$executableName", account.ExecutableName ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$password", account.Password ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$lordname", account.Lordname ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$delay", account.Delay ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$windowTitle", account.WindowTitle ?? (object)System.DBNull.Value);
                            // Booleans are stored as the integers 1 or 0; MapReaderToAccount reads
                            // them back by comparing with 1.
                            cmd.Parameters.AddWithValue("$proxy", account.Proxy ? 1 : 0);
                            cmd.Parameters.AddWithValue("$autopilot", account.Autopilot ? 1 : 0);
                            cmd.Parameters.AddWithValue("$additionalArguments", account.AdditionalArguments ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$keepAlive", account.KeepAlive ? 1 : 0);
                            cmd.Parameters.AddWithValue("$status", account.Status ?? (object)System.DBNull.Value);
                            // The nullable ProcessId and date values are boxed first, so an empty
                            // nullable becomes a null object and the ?? swaps in DBNull, while a
                            // set value is bound as its number or DateTime.
                            cmd.Parameters.AddWithValue("$processId", (object)account.ProcessId ?? System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$lastLaunched", (object)account.LastLaunched ?? System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$lastSeen", (object)account.LastSeen ?? System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$executablePath", account.ExecutablePath ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$neatoNote", account.NEATO_Note ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$fullCommandLine", account.FullCommandLine ?? (object)System.DBNull.Value);
                            // SortOrder is a plain int, so it is always written, including 0.
                            cmd.Parameters.AddWithValue("$sortOrder", account.SortOrder);
                            cmd.Parameters.AddWithValue("$nextRunDate", (object)account.NextRunDate ?? System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$faceUrl", account.FaceUrl ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$notes", account.Notes ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$prependGoals", account.PrependGoals ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$appendGoals", account.AppendGoals ?? (object)System.DBNull.Value);
                            cmd.Parameters.AddWithValue("$alliance", account.Alliance ?? (object)System.DBNull.Value);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Commit runs only after every non-skipped account has been sent; if all
                    // entries were skipped it commits an empty transaction.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Builds a ProcessEntry from the current reader row by column name, so the result does not
        /// depend on the column order of SELECT *.
        /// </summary>
        private ProcessEntry MapReaderToAccount(SqliteDataReader reader) {
            var account = new ProcessEntry();

            {
                // A negative ordinal from GetOrdinalSafe is treated as an absent column and leaves
                // Id at the ProcessEntry default.
                int idOrdinal = GetOrdinalSafe(reader, "Id");
                if (idOrdinal >= 0 && !reader.IsDBNull(idOrdinal))
                    account.Id = reader.GetInt64(idOrdinal);
            }
            // Server, Email, ExecutableName, ExecutablePath and FullCommandLine are forced to ""
            // when GetStringSafe yields null, while Lordname, Password and the other text fields
            // keep null.
            account.Server = GetStringSafe(reader, "server") ?? "";
            account.Email = GetStringSafe(reader, "email") ?? "";
            account.Lordname = GetStringSafe(reader, "lordname");
            account.WindowTitle = GetStringSafe(reader, "WindowTitle");
            account.ExecutableName = GetStringSafe(reader, "ExecutableName") ?? "";
            account.ExecutablePath = GetStringSafe(reader, "ExecutablePath") ?? "";
            account.FullCommandLine = GetStringSafe(reader, "FullCommandLine") ?? "";
            account.Password = GetStringSafe(reader, "password");
            account.Alliance = GetStringSafe(reader, "Alliance");
            account.FaceUrl = GetStringSafe(reader, "FaceUrl");
            account.Notes = GetStringSafe(reader, "Notes");
            account.NEATO_Note = GetStringSafe(reader, "NEATO_Note");
            account.Delay = GetStringSafe(reader, "delay");
            // Only an exact 1 means true; 0 or any other integer such as 2 reads as false.
            account.Proxy = GetIntSafe(reader, "Proxy") == 1;
            account.KeepAlive = GetIntSafe(reader, "KeepAlive") == 1;
            account.Autopilot = GetIntSafe(reader, "Autopilot") == 1;
            account.SortOrder = GetIntSafe(reader, "SortOrder");
            account.AdditionalArguments = GetStringSafe(reader, "AdditionalArguments");
            // An absent status reads as "Stopped", so this mapper never hands back a null Status.
            account.Status = GetStringSafe(reader, "Status") ?? "Stopped";
            {
                // ProcessId is set to null explicitly when the column is missing or NULL, unlike
                // the dates below, which are left untouched in that case.
                int pidOrdinal = GetOrdinalSafe(reader, "ProcessId");
                if (pidOrdinal >= 0 && !reader.IsDBNull(pidOrdinal))
                    account.ProcessId = reader.GetInt32(pidOrdinal);
                else
                    account.ProcessId = null;
            }
            account.PrependGoals = GetStringSafe(reader, "PrependGoals");
            account.AppendGoals = GetStringSafe(reader, "AppendGoals");

            {
                // Dates are read as stored and only relabelled as UTC with SpecifyKind; the clock
                // value is not shifted, so a stored 14:00 comes back as 14:00 with Kind Utc.
                int lastLaunchedOrdinal = GetOrdinalSafe(reader, "LastLaunched");
                if (lastLaunchedOrdinal >= 0 && !reader.IsDBNull(lastLaunchedOrdinal))
                {
                    var dateTimeFromReader = reader.GetDateTime(lastLaunchedOrdinal);
                    account.LastLaunched = DateTime.SpecifyKind(dateTimeFromReader, DateTimeKind.Utc);
                }
            }
            {
                // A NULL or missing NextRunDate keeps the ProcessEntry default rather than being
                // cleared.
                int nextRunDateOrdinal = GetOrdinalSafe(reader, "NextRunDate");
                if (nextRunDateOrdinal >= 0 && !reader.IsDBNull(nextRunDateOrdinal))
                {
                    var dateTimeFromReader = reader.GetDateTime(nextRunDateOrdinal);
                    account.NextRunDate = DateTime.SpecifyKind(dateTimeFromReader, DateTimeKind.Utc);
                }
            }
            {
                // LastSeen follows the same rule as the two dates above.
                int lastSeenOrdinal = GetOrdinalSafe(reader, "LastSeen");
                if (lastSeenOrdinal >= 0 && !reader.IsDBNull(lastSeenOrdinal))
                {
                    var dateTimeFromReader = reader.GetDateTime(lastSeenOrdinal);
                    account.LastSeen = DateTime.SpecifyKind(dateTimeFromReader, DateTimeKind.Utc);
                }
            }
            return account;
        }

        /// <summary>
        /// Returns every account row, ordered by SortOrder, then server, then email. For example,
        /// SortOrder 1 rows come before SortOrder 2 rows, and two SortOrder 1 rows on servers "a"
        /// and "b" follow that alphabetical order. An unusable connection yields an empty list,
        /// which callers cannot tell apart from an empty table.
        /// </summary>
        public List<ProcessEntry> GetAllAccounts() {
            var accounts = new List<ProcessEntry>();

            lock (_dbLock) {
                // SMART GUARD: Don't block if IsConnectionUnusable() is true. 
                if (IsConnectionUnusable()) return accounts;

                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "SELECT * FROM Accounts ORDER BY SortOrder ASC, server ASC, email ASC;";
                    using (var reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            // Each row is mapped while the reader is open and the lock is held, so
                            // the list is complete before the lock is released.
                            accounts.Add(MapReaderToAccount(reader));
                        }
                    }
                }
            }
            return accounts;
        }

        /// <summary>
        /// Looks up one account by primary key and returns null when no row has that Id.
        /// </summary>
        public ProcessEntry GetAccount(long id) {
            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "SELECT * FROM Accounts WHERE Id = $id;";
                    cmd.Parameters.AddWithValue("$id", id);
                    using (var reader = cmd.ExecuteReader()) {
                        return reader.Read() ? MapReaderToAccount(reader) : null;
                    }
                }
            }
        }


        public ProcessEntry GetAccount(string server, string email) {
            if (string.IsNullOrWhiteSpace(server)) throw new System.ArgumentException("Server cannot be empty.", nameof(server));
            if (string.IsNullOrWhiteSpace(email)) throw new System.ArgumentException("Email cannot be empty.", nameof(email));

            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "SELECT * FROM Accounts WHERE LOWER(server) = LOWER($server) AND LOWER(email) = LOWER($email);";
                    cmd.Parameters.AddWithValue("$server", server.ToLowerInvariant());
                    cmd.Parameters.AddWithValue("$email", email.ToLowerInvariant());

                    using (var reader = cmd.ExecuteReader()) {
                        // If more than one row matches, only the first row SQLite returns is
                        // mapped; the query has no ORDER BY, so which one that is not fixed.
                        if (reader.Read())
                            return MapReaderToAccount(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves a lord name on a server to one account. Blank input, an unusable connection or
        /// no match all return null rather than throwing.
        /// </summary>
        public ProcessEntry GetAccountByLordName(string server, string lordName) {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(lordName))
                return null;

            lock (_dbLock) {
                if (IsConnectionUnusable()) return null;

                // Take two rows with the same lord: one with Status "Stopped" and KeepAlive 1, and
                // one with Status "Running (pid 42)" and KeepAlive 0. The CASE ranks them 2 and 1,
                // so the running row wins. Among rows with equal rank, KeepAlive 1 sorts before 0,
                // and LIMIT 1 keeps only the top row.
                using (var cmd = _connection.CreateCommand()) {
                    // We prioritize 'Running' status and then 'KeepAlive'
                    cmd.CommandText = @"
                    SELECT * FROM Accounts 
                    WHERE LOWER(server) = LOWER($server) 
                    AND LOWER(lordname) = LOWER($lord)
                    ORDER BY 
                        CASE WHEN Status LIKE 'Running%' THEN 1 ELSE 2 END ASC,
                        KeepAlive DESC 
                    LIMIT 1;";

                    // Only surrounding whitespace is trimmed here; case is handled by LOWER in the
                    // query, so the values are bound as typed.
                    cmd.Parameters.AddWithValue("$server", server.Trim());
                    cmd.Parameters.AddWithValue("$lord", lordName.Trim());

                    using (var reader = cmd.ExecuteReader()) {
                        if (reader.Read())
                            return MapReaderToAccount(reader);
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Deletes by primary key; ids of 0 or below return false without a query, and true means
        /// at least one row was removed.
        /// </summary>
        public bool DeleteAccount(long id) {
            if (id <= 0) return false;

            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "DELETE FROM Accounts WHERE Id = $id;";
                    cmd.Parameters.AddWithValue("$id", id);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Deletes by server and email ignoring case; if several rows differ only in case, all of
        /// them are removed and the result is still just true.
        /// </summary>
        public bool DeleteAccount(string server, string email) {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(email))
                return false;

            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "DELETE FROM Accounts WHERE LOWER(server) = LOWER($server) AND LOWER(email) = LOWER($email);";
                    cmd.Parameters.AddWithValue("$server", server.ToLowerInvariant());
                    cmd.Parameters.AddWithValue("$email", email.ToLowerInvariant());

                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }


        // --- Proxy Methods ---

        public long AddProxy(ProxyEntry proxy) {
            // A blank address is rejected with the same ArgumentNullException as a null proxy, so
            // the reported parameter name is proxy in both cases.
            if (proxy == null || string.IsNullOrWhiteSpace(proxy.ProxyAddress))
                throw new System.ArgumentNullException(nameof(proxy));

            // The existence check and the insert run under one hold of _dbLock, so no other call
            // through this class can insert the same address in between.
            lock (_dbLock) {
                // First, check if it already exists to avoid constraint errors
                var existing = GetProxyByAddress(proxy.ProxyAddress);
                // Matching ignores case, so adding "Host:80" when "host:80" is stored returns the
                // stored row's Id and inserts nothing.
                if (existing != null) return existing.Id;

                using (var cmd = _connection.CreateCommand()) {
                    // SQLite's RETURNING clause is fast and atomic
                    cmd.CommandText = "INSERT INTO Proxies (ProxyAddress) VALUES ($proxyAddress) RETURNING Id;";
                    cmd.Parameters.AddWithValue("$proxyAddress", proxy.ProxyAddress);

                    // With RETURNING, ExecuteScalar yields the new row's Id, and
                    // Microsoft.Data.Sqlite delivers SQLite integers as long.
                    var result = cmd.ExecuteScalar();
                    // If the scalar is not a long, the address is looked up again; -1 is returned
                    // when that also finds nothing, so callers must treat -1 as having no Id.
                    if (result is long newId) return newId;

                    // Fallback just in case
                    return GetProxyByAddress(proxy.ProxyAddress)?.Id ?? -1;
                }
            }
        }


        /// <summary>
        /// Looks up a proxy by address ignoring case; blank input returns null, and only the first
        /// matching row is returned.
        /// </summary>
        public ProxyEntry GetProxyByAddress(string address) {
            if (string.IsNullOrWhiteSpace(address)) return null;

            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "SELECT * FROM Proxies WHERE LOWER(ProxyAddress) = LOWER($address);";
                    cmd.Parameters.AddWithValue("$address", address);
                    using (var reader = cmd.ExecuteReader()) {
                        return reader.Read() ? MapReaderToProxyEntry(reader) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every proxy sorted by address using SQLite's default text ordering, which is
        /// case-sensitive.
        /// </summary>
        public List<ProxyEntry> GetAllProxies() {
            var proxies = new List<ProxyEntry>();
            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "SELECT * FROM Proxies ORDER BY ProxyAddress;";
                    using (var reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            proxies.Add(MapReaderToProxyEntry(reader));
                        }
                    }
                }
            }
            return proxies;
        }

        /// <summary>
        /// Ids below 1 return false without a query; otherwise the result is true only if a row was
        /// removed.
        /// </summary>
        public bool DeleteProxy(long id) {
            if (id <= 0) return false;
            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "DELETE FROM Proxies WHERE Id = $id;";
                    cmd.Parameters.AddWithValue("$id", id);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Removes every proxy whose address equals the argument ignoring case, and returns true if
        /// at least one went.
        /// </summary>
        public bool DeleteProxy(string address) {
            if (string.IsNullOrWhiteSpace(address)) return false;
            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "DELETE FROM Proxies WHERE LOWER(ProxyAddress) = LOWER($address);";
                    cmd.Parameters.AddWithValue("$address", address);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Changes the address of the proxy with the given Id. A null proxy or blank address is
        /// ignored silently, and no result is returned, so an unknown Id also goes unnoticed.
        /// Unlike AddProxy, no check is made for another row that already holds the new address.
        /// </summary>
        public void UpdateProxy(ProxyEntry proxy) {
            if (proxy == null || string.IsNullOrWhiteSpace(proxy.ProxyAddress)) return;
            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "UPDATE Proxies SET ProxyAddress = $proxyAddress WHERE Id = $id;";
                    cmd.Parameters.AddWithValue("$proxyAddress", proxy.ProxyAddress);
                    cmd.Parameters.AddWithValue("$id", proxy.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Missing or NULL columns give Id 0 and an empty address instead of throwing.
        /// </summary>
        private ProxyEntry MapReaderToProxyEntry(SqliteDataReader reader) {
            int idOrdinal = GetOrdinalSafe(reader, "Id");
            int addressOrdinal = GetOrdinalSafe(reader, "ProxyAddress");
            return new ProxyEntry {
                Id = idOrdinal >= 0 && !reader.IsDBNull(idOrdinal) ? reader.GetInt64(idOrdinal) : 0,
                ProxyAddress = addressOrdinal >= 0 && !reader.IsDBNull(addressOrdinal) ? reader.GetString(addressOrdinal) : string.Empty
            };
        }

        // === PokeNEATO Queue Methods ===

        public long AddPokeRequest(PokeRequest request) {
            // Inserts a queue row and returns its new Id from RETURNING, or -1 if the scalar is
            // not a long. Only ErrorMessage is mapped to DBNull when null; the other fields are
            // bound as given.
            if (request == null) throw new ArgumentNullException(nameof(request));

            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "INSERT INTO PokeNEATO (RequestType, RequestPayload, ReceivedTimestamp, " +
                                      "Status, ErrorMessage) VALUES ($requestType, $payload, $timestamp, $status, $errorMessage) RETURNING Id;";
                    cmd.Parameters.AddWithValue("$requestType", request.RequestType);
                    cmd.Parameters.AddWithValue("$payload", request.RequestPayload);
                    cmd.Parameters.AddWithValue("$timestamp", request.ReceivedTimestamp);
                    cmd.Parameters.AddWithValue("$status", request.Status);
                    cmd.Parameters.AddWithValue("$errorMessage", request.ErrorMessage ?? (object)DBNull.Value);

                    var result = cmd.ExecuteScalar();
                    return result is long longResult ? longResult : -1;
                }
            }
        }

        /// <summary>
        /// Fetches up to limit requests whose Status is exactly 'Pending', oldest ReceivedTimestamp
        /// first. The comparison is case-sensitive, so 'pending' is not picked up. In SQLite a
        /// negative LIMIT means no upper bound, so passing -1 returns every pending row.
        /// </summary>
        public List<PokeRequest> GetPendingPokeRequests(int limit = 10) {
            var requests = new List<PokeRequest>();

            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "SELECT * FROM PokeNEATO WHERE Status = 'Pending' ORDER BY ReceivedTimestamp LIMIT $limit;";

                    cmd.Parameters.AddWithValue("$limit", limit);

                    using (var reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            requests.Add(MapReaderToPokeRequest(reader));
                        }
                    }
                }
            }

            // The rows are only read, not marked, so the same rows come back on the next call
            // until UpdatePokeRequestStatus moves them out of 'Pending'.
            return requests;
        }

        /// <summary>
        /// Sets the status and error text of one request. An id below 1 returns false, a blank
        /// status throws, and true means the row existed.
        /// </summary>
        public bool UpdatePokeRequestStatus(long id, string status, string errorMessage = null) {
            if (id <= 0) return false;
            if (string.IsNullOrWhiteSpace(status)) throw new ArgumentException("Status cannot be empty", nameof(status));

            lock (_dbLock) {
                using (var cmd = _connection.CreateCommand()) {
                    cmd.CommandText = "UPDATE PokeNEATO SET Status = $status, ErrorMessage = $errorMessage WHERE Id = $id;";

                    cmd.Parameters.AddWithValue("$id", id);
                    cmd.Parameters.AddWithValue("$status", status);
                    // Omitting errorMessage writes NULL, which clears any earlier message on that
                    // row.
                    cmd.Parameters.AddWithValue("$errorMessage", errorMessage ?? (object)DBNull.Value);

                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Reads each column by name without checking for an absent column; only ErrorMessage is
        /// tested for NULL, and that case maps to null.
        /// </summary>
        private PokeRequest MapReaderToPokeRequest(SqliteDataReader reader) {
            return new PokeRequest {
                Id = reader.GetInt64(GetOrdinalSafe(reader, "Id")),
                RequestType = reader.GetString(GetOrdinalSafe(reader, "RequestType")),
                RequestPayload = reader.GetString(GetOrdinalSafe(reader, "RequestPayload")),
                ReceivedTimestamp = reader.GetDateTime(GetOrdinalSafe(reader, "ReceivedTimestamp")),
                Status = reader.GetString(GetOrdinalSafe(reader, "Status")),
                ErrorMessage = reader.IsDBNull(GetOrdinalSafe(reader, "ErrorMessage"))
                    ? null
                    : reader.GetString(GetOrdinalSafe(reader, "ErrorMessage"))
            };
        }

        /// <summary>
        /// Permanently removes telemetry data older than the specified number of days.
        /// Helps prevent database bloat on long-running servers.
        /// </summary>
        /// <param name="daysToKeep">Number of days of history to preserve (Default: 1).</param>
        public void PurgeOldTelemetry(int daysToKeep = 1) {
            // Unlike CleanupPokeNeatoQueue, this removes rows of every status, Pending included,
            // once their ReceivedTimestamp is older than the cutoff. With daysToKeep 3 the
            // expression becomes datetime('now', '-3 days'), the UTC time three days ago.
            lock (_dbLock) {
                try {
                    using (var cmd = _connection.CreateCommand()) {
                        // SQLite's datetime function handles date math safely
                        cmd.CommandText = "DELETE FROM PokeNEATO WHERE ReceivedTimestamp < datetime('now', '-' || $days || ' days');";
                        cmd.Parameters.AddWithValue("$days", daysToKeep);

                        int rows = cmd.ExecuteNonQuery();
                        // The file is compacted only when something was deleted. The TRUNCATE
                        // checkpoint copies the write-ahead log into the main file and empties it,
                        // then VACUUM rebuilds the database to release free pages.
                        if (rows > 0) {
                            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = "VACUUM;";
                            cmd.ExecuteNonQuery();

                            FileLogger.Log(LogLevel.Info, $"[Cleanup] Purged {rows} old telemetry records.", "DatabaseManager", null);
                        }
                    }
                } catch (Exception ex) {
                    // Any failure is logged and swallowed, so callers get no exception; a delete
                    // that already ran before a later step failed is not undone.
                    FileLogger.Log(LogLevel.Error, "Failed to purge old telemetry data.", "DatabaseManager", ex);
                }
            }
        }

        /// <summary>
        /// Deletes processed (completed or failed) telemetry requests older than hoursToKeep.
        /// Specifically designed for the PokeNEATO High-Performance WebSocket.
        /// </summary>
        /// <param name="hoursToKeep">How many hours of processed history to keep (Default: 1 hour).</param>
        public void CleanupPokeNeatoQueue(int hoursToKeep = 1) {
            // Pending rows are kept regardless of age, and every other status older than
            // hoursToKeep is removed. With hoursToKeep 2 the cutoff is datetime('now', '-2 hours')
            // in UTC.
            lock (_dbLock) {
                try {
                    using (var cmd = _connection.CreateCommand()) {
                        // SQLite datetime math: Delete records where Status is NOT 'Pending' 
                        // and ReceivedTimestamp is older than the threshold.
                        cmd.CommandText = @"
                        DELETE FROM PokeNEATO 
                        WHERE Status != 'Pending' 
                        AND ReceivedTimestamp < datetime('now', '-' || $hours || ' hours');";

                        cmd.Parameters.AddWithValue("$hours", hoursToKeep);

                        int rows = cmd.ExecuteNonQuery();

                        // Removing 1500 rows triggers a VACUUM, while removing 500 rows only logs;
                        // no WAL checkpoint is run here, unlike PurgeOldTelemetry.
                        if (rows > 0) {
                            // Only VACUUM if we are actually clearing a significant amount of data.
                            if (rows > 1000) {
                                cmd.CommandText = "VACUUM;";
                                cmd.ExecuteNonQuery();
                            }
                            FileLogger.Log(LogLevel.Info, $"[Queue] Purged {rows} processed records from PokeNEATO.", "DatabaseManager", null);
                        }
                    }
                } catch (Exception ex) {
                    // Errors are logged and swallowed, as in PurgeOldTelemetry.
                    FileLogger.Log(LogLevel.Error, "PokeNEATO cleanup failed.", "DatabaseManager", ex);
                }
            }
        }


        /// <summary>
        /// Releases the connection through the standard dispose pattern and tells the garbage
        /// collector no finalizer needs to run.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _isDisposed flag makes every call after the first do nothing. The connection is
        /// closed and disposed only when its state is not already Closed.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_isDisposed) {
                if (disposing) {
                    if (_connection != null && _connection.State != ConnectionState.Closed) {
                        _connection.Close();
                        _connection.Dispose();
                    }
                }
                _isDisposed = true;
            }
        }

        // --- DYNAMIC SERVER DB STRING ---

        /// <summary>
        /// Generates a context-specific connection string.
        /// Returns the Base version (Game Data only) if no module is provided.
        /// </summary>

        public string GetDynamicServerConnectionString(string serverName, string module = "", string password = "") {
            // Returns a connection string with pooling off for a per-server SQLite file in the
            // main database's folder. The name is lowercased and trimmed, so " Alpha " becomes
            // "alpha": with no module it maps to server_alpha_data.db, and with module "Stats" to
            // server_alpha_stats.db. A blank name throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(serverName)) throw new ArgumentNullException(nameof(serverName));

            string safeName = serverName.ToLower().Trim();
            // The reserved-name check runs on the trimmed, lowercased name, so "API " is rejected
            // just like "api".
            if (new[] { "proxies", "settings", "system", "api", "ui", "images", "scripts", "cron", "reports", "update", "pokeneato", "favicon", "localhost", "heroes" }.Contains(safeName)) {
                throw new ArgumentException($"[Security] Prevented creation of ghost database for reserved keyword: {safeName}");
            }

            // If AppPaths.DbFile has no directory part, the application's base directory is used
            // instead.
            string baseDir = System.IO.Path.GetDirectoryName(MibeFen.AppPaths.DbFile) ?? System.AppDomain.CurrentDomain.BaseDirectory;

            // If no module is provided, return the Base file using the ONLY approved nomenclature
            if (string.IsNullOrWhiteSpace(module)) {
                string oldBase = System.IO.Path.Combine(baseDir, $"ServerData_{safeName}.db");
                string correctBase = System.IO.Path.Combine(baseDir, $"server_{safeName}_data.db");

                // Auto-migrate the old naming to the correct one before returning
                if (System.IO.File.Exists(oldBase) && !System.IO.File.Exists(correctBase)) {
                    System.IO.File.Move(oldBase, correctBase);
                    OnLog?.Invoke(LogLevel.Info, $"[Migration] Renamed {System.IO.Path.GetFileName(oldBase)} to {System.IO.Path.GetFileName(correctBase)}", "Database", null);
                }

                // Mode=ReadWriteCreate lets SQLite create the file on first open when neither name
                // exists yet.
                return $"Data Source={correctBase};Mode=ReadWriteCreate;Pooling=False;";
            }

            // Auto-Migrate legacy 'Prestige' files into the new fully-loaded 'Map' file
            if (module.Equals("Map", StringComparison.OrdinalIgnoreCase)) {
                string oldFile = System.IO.Path.Combine(baseDir, $"server_{safeName}_prestige.db");
                string newFile = System.IO.Path.Combine(baseDir, $"server_{safeName}_map.db");

                if (System.IO.File.Exists(oldFile) && !System.IO.File.Exists(newFile)) {
                    System.IO.File.Move(oldFile, newFile);
                    OnLog?.Invoke(LogLevel.Info, $"[Migration] Upgraded Prestige DB to Map DB for {safeName}", "Database", null);
                }
                return $"Data Source={newFile};Mode=ReadWriteCreate;Pooling=False;";
            }

            // Build the module string for dynamic files
            string dbPath = System.IO.Path.Combine(baseDir, $"server_{safeName}_{module.ToLower()}.db");

            // Other module names are lowercased into the file name but not otherwise checked.
            return $"Data Source={dbPath};Mode=ReadWriteCreate;Pooling=False;";
        }


    }
}
