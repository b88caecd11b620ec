using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using MibeFen.Models;

namespace MibeFen.Services
{
    public partial class DatabaseManager : IDisposable
    {
        public void ProcessAccountHarvest(TcpRequestPayload payload)
        {
            string server = payload.Server;
            string email = payload.Email;

            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(email))
                return;

            string connStr = GetDynamicServerConnectionString(server, password: "POST_DYNAMIC_TOKEN_SHIELD_!@#");
            string cleanEmail = email.ToLower().Trim();

            OnLog?.Invoke(LogLevel.Debug, $"[DB Harvest] Starting account update for [{server}] {payload.Lordname}...", "Database", null);

            using (var serverConn = new SqliteConnection(connStr))
            {
                serverConn.Open();
                EnsureServerDatabaseInitialized(serverConn, server);

                var existingAcctDb = GetAccount(server, email);
                if (!string.IsNullOrWhiteSpace(payload.Alliance) && payload.Alliance != "-UNALLIED-")
                {
                    using var allianceCheckCmd = serverConn.CreateCommand();
                    allianceCheckCmd.CommandText = "SELECT COUNT(*) FROM AllianceConfig WHERE AllianceName = $name;";
                    allianceCheckCmd.Parameters.AddWithValue("$name", payload.Alliance);

                    object? allianceCountObj = allianceCheckCmd.ExecuteScalar();
                    long allianceExists = allianceCountObj != null && allianceCountObj != DBNull.Value ? Convert.ToInt64(allianceCountObj) : 0;

                    bool keepAlivePlayer = existingAcctDb != null && existingAcctDb.KeepAlive;
                    if (allianceExists == 0 && keepAlivePlayer)
                    {
                        allianceCheckCmd.CommandText = @"INSERT INTO AllianceConfig (AllianceName, AllianceBoss) VALUES ($name, $boss);";
                        allianceCheckCmd.Parameters.AddWithValue("$boss", payload.Lordname);
                        allianceCheckCmd.ExecuteNonQuery();
                        OnLog?.Invoke(LogLevel.Info, $"[C2] New Alliance '{payload.Alliance}' detected. Assigned {payload.Lordname} as Boss.", "Database", null);
                    }
                }

                using (var bossCheckCmd = serverConn.CreateCommand())
                {
                    bossCheckCmd.CommandText = "SELECT COUNT(*) FROM ServerConfig WHERE ServerBoss IS NOT NULL AND ServerBoss != '';";
                    long bossCount = (long)(bossCheckCmd.ExecuteScalar() ?? 0);

                    if (bossCount == 0 && (payload.KeepAlive == true))
                    {
                        bossCheckCmd.CommandText = @"
                            INSERT INTO ServerConfig (Id, ServerBoss) 
                            VALUES (1, $boss)
                            ON CONFLICT(Id) DO UPDATE SET ServerBoss = excluded.ServerBoss;";
                        bossCheckCmd.Parameters.AddWithValue("$boss", payload.Lordname);
                        bossCheckCmd.ExecuteNonQuery();
                        OnLog?.Invoke(LogLevel.Info, $"[C2] Global Server Boss initialized as: {payload.Lordname}", "Database", null);
                    }
                }

                using var transaction = serverConn.BeginTransaction();

                try
                {
                    string[] titleNames = new[] { "Civilian", "Knight", "Baronet", "Baron", "Viscount", "Earl", "Marquis", "Duke", "Furstin", "Prinzessin" };
                    string titleText = (payload.TitleId >= 0 && payload.TitleId < titleNames.Length) ? titleNames[payload.TitleId.Value] : "Civilian";

                    int derivedCityCount = payload.Cities?.Count ?? 0;
                    int derivedTotalHeroLvls = payload.Heroes?.Sum(h => h.Lvl ?? 0) ?? 0;
                    int derivedTotalUnappliedHeroLvls = payload.Heroes?.Sum(h => h.Ulvl ?? 0) ?? 0;

                    int keepAliveVal = (payload.KeepAlive == true) ? 1 : 0;

                    using (var cmd = serverConn.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = @"INSERT OR REPLACE INTO AccountInfo (
                        email, password, lordName, title, alliance, faceUrl, prestige, coins, nations, onWarLvls, totalBurn, totalRes,
                        advPort, randomPort, warPort, artOfWar, excal, wealth, ardeeHero, crystalHero, marsHero,
                        amplifier, brokenGates, endurance, fleetFeet, horde, lost, poison, romanKit, stone, holyWater,
                        cityCount, totalHeroLvls, totalUnappliedHeroLvls, keepAlive, lastUpdate
                    ) VALUES (
                        $email, $pass, $lord, $title, $ally, $faceUrl, $pres, $coins, $nat, $owl, $tBurn, $tRes, 
                        $advP, $randP, $warP, $aow, $exc, $wealth, $ardee, $crys, $mars, 
                        $amp, $gates, $endur, $fleet, $horde, $lost, $poison, $roman, $stoneItem, $holyWater,
                        $cityCount, $totalHeroLvls, $totalUnappliedHeroLvls, $keepAlive, CURRENT_TIMESTAMP
                    );";

                        cmd.Parameters.AddWithValue("$email", cleanEmail);
                        cmd.Parameters.AddWithValue("$pass", SafeParam(payload.Password));
                        cmd.Parameters.AddWithValue("$lord", SafeParam(payload.Lordname));
                        cmd.Parameters.AddWithValue("$title", titleText);
                        cmd.Parameters.AddWithValue("$ally", SafeParam(payload.Alliance));
                        cmd.Parameters.AddWithValue("$faceUrl", SafeParam(existingAcctDb?.FaceUrl));
                        cmd.Parameters.AddWithValue("$pres", payload.Prestige ?? 0);
                        cmd.Parameters.AddWithValue("$owl", payload.OnWarLvls ?? 0);

                        cmd.Parameters.AddWithValue("$tBurn", payload.TotalBurn ?? 0);
                        cmd.Parameters.AddWithValue("$tRes", payload.TotalRes ?? 0);
                        cmd.Parameters.AddWithValue("$keepAlive", keepAliveVal);


                        var items = payload.Items;
                        cmd.Parameters.AddWithValue("$coins", items?.Coins ?? 0);
                        cmd.Parameters.AddWithValue("$nat", items?.Nations ?? 0);
                        cmd.Parameters.AddWithValue("$advP", items?.AdvPort ?? 0);
                        cmd.Parameters.AddWithValue("$randP", items?.RandomPort ?? 0);
                        cmd.Parameters.AddWithValue("$warP", items?.WarPort ?? 0);
                        cmd.Parameters.AddWithValue("$aow", items?.ArtOfWar ?? 0);
                        cmd.Parameters.AddWithValue("$exc", items?.Excal ?? 0);
                        cmd.Parameters.AddWithValue("$wealth", items?.Wealth ?? 0);
                        cmd.Parameters.AddWithValue("$ardee", items?.ArdeeHero ?? 0);
                        cmd.Parameters.AddWithValue("$crys", items?.CrystalHero ?? 0);
                        cmd.Parameters.AddWithValue("$mars", items?.MarsHero ?? 0);
                        cmd.Parameters.AddWithValue("$amp", items?.Amplifier ?? 0);
                        cmd.Parameters.AddWithValue("$gates", items?.BrokenGates ?? 0);
                        cmd.Parameters.AddWithValue("$endur", items?.Endurance ?? 0);
                        cmd.Parameters.AddWithValue("$fleet", items?.FleetFeet ?? 0);
                        cmd.Parameters.AddWithValue("$horde", items?.Horde ?? 0);
                        cmd.Parameters.AddWithValue("$lost", items?.Lost ?? 0);
                        cmd.Parameters.AddWithValue("$poison", items?.Poison ?? 0);
                        cmd.Parameters.AddWithValue("$roman", items?.RomanKit ?? 0);
                        cmd.Parameters.AddWithValue("$stoneItem", items?.Stone ?? 0);
                        cmd.Parameters.AddWithValue("$holyWater", items?.HolyWater ?? 0);
                        cmd.Parameters.AddWithValue("$cityCount", derivedCityCount);
                        cmd.Parameters.AddWithValue("$totalHeroLvls", derivedTotalHeroLvls);
                        cmd.Parameters.AddWithValue("$totalUnappliedHeroLvls", derivedTotalUnappliedHeroLvls);

                        cmd.ExecuteNonQuery();
                    }

                    using (var deleteCmd = serverConn.CreateCommand())
                    {
                        deleteCmd.Transaction = transaction;
                        deleteCmd.CommandText = @"
                                DELETE FROM Cities WHERE owner = @owner;
                                DELETE FROM Heroes WHERE owner = @owner;";
                        deleteCmd.Parameters.AddWithValue("@owner", SafeParam(payload.Lordname));
                        deleteCmd.ExecuteNonQuery();
                    }

                    if (payload.Cities != null)
                    {
                        using var cityCmd = serverConn.CreateCommand();
                        cityCmd.Transaction = transaction;
                        cityCmd.CommandText = @"INSERT OR REPLACE INTO Cities (
                                fieldId, timeSlot, name, owner, alliance, prestige, coords, state, 
                                goals, script, abs, tra, at, rl, tre, wo, w, s, p, sw, a, c, cata, t, b, r, cp, burn, 
                                gold, food, wood, stone, iron, lastUpdate
                            ) VALUES (
                                $fId, $tSlot, $name, $owner, $ally, $pres, $coords, $stateVal, 
                                $goals, $script,  $abs, $tra, $at, $rl, $tre, $wo, $w, $s, $p, $sw, $a, $cav, $cata, $t, $b, $r, $cp, $burn, 
                                $goldVal, $foodVal, $woodVal, $stoneVal, $ironVal, CURRENT_TIMESTAMP
                            );";

                        foreach (var c in payload.Cities)
                        {
                            c.Goals = c.Goals?.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
                            c.Script = c.Script?.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

                            cityCmd.Parameters.Clear();
                            cityCmd.Parameters.AddWithValue("$fId", c.FieldId ?? 0);
                            cityCmd.Parameters.AddWithValue("$tSlot", c.TimeSlot ?? 0);
                            cityCmd.Parameters.AddWithValue("$name", SafeParam(c.Name));
                            cityCmd.Parameters.AddWithValue("$owner", SafeParam(payload.Lordname));
                            cityCmd.Parameters.AddWithValue("$ally", SafeParam(payload.Alliance));
                            cityCmd.Parameters.AddWithValue("$pres", payload.Prestige ?? 0);
                            cityCmd.Parameters.AddWithValue("$coords", SafeParam(c.Coords));
                            cityCmd.Parameters.AddWithValue("$stateVal", SafeParam(c.State));
                            cityCmd.Parameters.AddWithValue("$goals", SafeParam(c.Goals));
                            cityCmd.Parameters.AddWithValue("$script", SafeParam(c.Script));

                            cityCmd.Parameters.AddWithValue("$abs", c.Abs ?? 0);
                            cityCmd.Parameters.AddWithValue("$tra", c.Tra ?? 0);
                            cityCmd.Parameters.AddWithValue("$at", c.At ?? 0);
                            cityCmd.Parameters.AddWithValue("$rl", c.Rl ?? 0);
                            cityCmd.Parameters.AddWithValue("$tre", c.Tre ?? 0);
                            cityCmd.Parameters.AddWithValue("$wo", c.Wo ?? 0);
                            cityCmd.Parameters.AddWithValue("$w", c.W ?? 0);
                            cityCmd.Parameters.AddWithValue("$s", c.S ?? 0);
                            cityCmd.Parameters.AddWithValue("$p", c.P ?? 0);
                            cityCmd.Parameters.AddWithValue("$sw", c.Sw ?? 0);
                            cityCmd.Parameters.AddWithValue("$a", c.A ?? 0);
                            cityCmd.Parameters.AddWithValue("$cav", c.C ?? 0);
                            cityCmd.Parameters.AddWithValue("$cata", c.Cata ?? 0);
                            cityCmd.Parameters.AddWithValue("$t", c.T ?? 0);
                            cityCmd.Parameters.AddWithValue("$b", c.B ?? 0);
                            cityCmd.Parameters.AddWithValue("$r", c.R ?? 0);
                            cityCmd.Parameters.AddWithValue("$cp", c.Cp ?? 0);
                            cityCmd.Parameters.AddWithValue("$burn", c.Burn ?? 0);
                            cityCmd.Parameters.AddWithValue("$goldVal", c.Gold ?? 0);
                            cityCmd.Parameters.AddWithValue("$foodVal", c.Food ?? 0);
                            cityCmd.Parameters.AddWithValue("$woodVal", c.Wood ?? 0);
                            cityCmd.Parameters.AddWithValue("$stoneVal", c.Stone ?? 0);
                            cityCmd.Parameters.AddWithValue("$ironVal", c.Iron ?? 0);
                            cityCmd.ExecuteNonQuery();
                        }
                        OnLog?.Invoke(LogLevel.Debug, $"[DB Harvest] [{payload.Server}] {payload.Lordname} - {payload.Cities.Count} cities updated.", "Database", null);
                    }

                    if (payload.Heroes != null)
                    {
                        using var heroCmd = serverConn.CreateCommand();
                        heroCmd.Transaction = transaction;
                        heroCmd.CommandText = @"INSERT OR REPLACE INTO Heroes (
                                heroId, heroName, owner, alliance, cityName, cityFieldId, 
                                lvl, ulvl, pol, att, intel, won, aow, exc, lastUpdate
                            ) VALUES (
                                $hId, $hName, $owner, $ally, $cName, $cFid, 
                                $lvl, $ulvl, $pol, $att, $intel, $won, $aow, $exc, CURRENT_TIMESTAMP
                            );";

                        foreach (var h in payload.Heroes)
                        {
                            heroCmd.Parameters.Clear();
                            heroCmd.Parameters.AddWithValue("$hId", h.Id ?? 0);
                            heroCmd.Parameters.AddWithValue("$hName", SafeParam(h.Name));
                            heroCmd.Parameters.AddWithValue("$owner", SafeParam(payload.Lordname));
                            heroCmd.Parameters.AddWithValue("$ally", SafeParam(payload.Alliance));
                            heroCmd.Parameters.AddWithValue("$cName", SafeParam(h.CityName));
                            heroCmd.Parameters.AddWithValue("$cFid", h.CityFieldId ?? 0);
                            heroCmd.Parameters.AddWithValue("$lvl", h.Lvl ?? 0);
                            heroCmd.Parameters.AddWithValue("$ulvl", h.Ulvl ?? 0);
                            heroCmd.Parameters.AddWithValue("$pol", h.Pol ?? 0);
                            heroCmd.Parameters.AddWithValue("$att", h.Att ?? 0);
                            heroCmd.Parameters.AddWithValue("$intel", h.Int ?? 0);
                            heroCmd.Parameters.AddWithValue("$won", h.Won ?? 0);
                            heroCmd.Parameters.AddWithValue("$aow", h.Aow ?? 0);
                            heroCmd.Parameters.AddWithValue("$exc", h.Exc ?? 0);
                            heroCmd.ExecuteNonQuery();
                        }
                        OnLog?.Invoke(LogLevel.Debug, $"[DB Harvest] [{payload.Server}] {payload.Lordname} - {payload.Heroes.Count} heroes updated.", "Database", null);
                    }

                    bool hasRosterPayload = payload.AllianceRoster != null && payload.AllianceRoster.Any();

                    if (hasRosterPayload && !string.IsNullOrWhiteSpace(payload.Alliance) && payload.Alliance != "-UNALLIED-")
                    {
                        string uniqueRosterKey = $"{server}_{payload.Alliance}";
                        bool shouldUpdateThisRoster = true;

                        lock (_dbLock)
                        {
                            if (_lastAllianceRosterSync.TryGetValue(uniqueRosterKey, out DateTime lastSync))
                            {
                                if ((DateTime.UtcNow - lastSync).TotalMinutes < 6)
                                    shouldUpdateThisRoster = false;
                            }
                            if (shouldUpdateThisRoster) _lastAllianceRosterSync[uniqueRosterKey] = DateTime.UtcNow;
                        }

                        if (shouldUpdateThisRoster)
                        {
                            HashSet<string> localServerLordNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            lock (_dbLock)
                            {
                                using var loadAccs = _connection.CreateCommand();
                                loadAccs.CommandText = "SELECT lordname FROM Accounts WHERE LOWER(server) = LOWER($srv) AND lordname IS NOT NULL;";
                                loadAccs.Parameters.AddWithValue("$srv", server);
                                using var r = loadAccs.ExecuteReader();
                                while (r.Read()) localServerLordNames.Add(r.GetString(0));
                            }

                            using var rosterCmd = serverConn.CreateCommand();
                            rosterCmd.Transaction = transaction;
                            rosterCmd.CommandText = @"
                                    INSERT INTO AllianceMembers (
                                        allianceName, lordName, position, prestige, honor, 
                                        lastLogin, cities, population, isLocal, updatedAt
                                    ) VALUES (
                                        $ally, $lord, $pos, $pres, $honor, $login, $cities, $pop, $isLocal, CURRENT_TIMESTAMP
                                    ) ON CONFLICT(allianceName, lordName) DO UPDATE SET
                                        position = excluded.position,
                                        prestige = excluded.prestige,
                                        honor = excluded.honor,
                                        lastLogin = excluded.lastLogin,
                                        cities = excluded.cities,
                                        population = excluded.population,
                                        isLocal = excluded.isLocal,
                                        updatedAt = CURRENT_TIMESTAMP;";

                            foreach (var m in payload.AllianceRoster)
                            {
                                rosterCmd.Parameters.Clear();
                                DateTime loginDate = DateTime.MinValue;
                                if (m.LastLogin != null && m.LastLogin.Time > 0)
                                {
                                    loginDate = DateTimeOffset.FromUnixTimeMilliseconds(m.LastLogin.Time).LocalDateTime;
                                }

                                rosterCmd.Parameters.AddWithValue("$ally", payload.Alliance);
                                rosterCmd.Parameters.AddWithValue("$lord", m.Lord ?? "");
                                rosterCmd.Parameters.AddWithValue("$pos", m.Position ?? "");
                                rosterCmd.Parameters.AddWithValue("$pres", m.Prestige);
                                rosterCmd.Parameters.AddWithValue("$honor", m.Honor);
                                rosterCmd.Parameters.AddWithValue("$login", loginDate > DateTime.MinValue ? (object)loginDate : DBNull.Value);
                                rosterCmd.Parameters.AddWithValue("$cities", m.Cities);
                                rosterCmd.Parameters.AddWithValue("$pop", m.Population);
                                rosterCmd.Parameters.AddWithValue("$isLocal", localServerLordNames.Contains(m.Lord ?? "") ? 1 : 0);
                                rosterCmd.ExecuteNonQuery();
                            }
                            OnLog?.Invoke(LogLevel.Debug, $"[DB Harvest] [{payload.Server}] {payload.Lordname} synced {payload.Alliance} roster ({payload.AllianceRoster.Count} members).", "Database", null);
                        }
                    }

                    using (var updateServerTs = serverConn.CreateCommand())
                    {
                        updateServerTs.Transaction = transaction;
                        updateServerTs.CommandText = "UPDATE ServerConfig SET UpdatedAt = CURRENT_TIMESTAMP WHERE Id = 1;";
                        updateServerTs.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    OnLog?.Invoke(LogLevel.Debug, $"[DB Harvest] Success: [{server}] {payload.Lordname} data saved to Server_{server}.", "Database", null);
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    OnLog?.Invoke(LogLevel.Error, $"[DB Harvest Error] FAILED: {ex.Message}", "Database", ex);
                }

                serverConn.Close();
            }
            SqliteConnection.ClearAllPools();
        }
    }
}
