/*
 * Reads news entries for one server from a whatsnew table in a MySQL database, using the host,
 * credentials, server ID and row limit from the config. Fetch opens one connection per call, runs
 * a single parameterized query and maps each row to a WhatsNewEntry, logging timings for the
 * connect, the query and the whole call through an optional logger. Exceptions do not escape
 * Fetch: the error text is returned through the out parameter and the list is returned as it
 * stands. FormatForDisplay turns the entries into text blocks of a date line, the message and a
 * blank line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using MySql.Data.MySqlClient;

namespace melritec
{
    public sealed class WhatsNewEntry
    {
        /// <summary>
        /// DateTime.MinValue marks an entry whose posted value was NULL or a zero date;
        /// FormatForDisplay prints no date line for such an entry.
        /// </summary>
        public DateTime Posted { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Read-only query of the legacy WhatsNew feed, using connection settings from the launcher config.
    /// </summary>
    public sealed class WhatsNewService
    {
        private readonly Config _cfg;
        private readonly Action<string> _log;

        /// <summary>Creates a service without diagnostics logging.</summary>
        public WhatsNewService(Config cfg) : this(cfg, null) { }

        /// <summary>Creates a service that routes diagnostics through the supplied logger.</summary>
        public WhatsNewService(Config cfg, Action<string> logger)
        {
            _cfg = cfg;
            // A null logger becomes a no-op so every diagnostic call below can be made without a
            // null check.
            _log = logger ?? (_ => { });
        }

        /// <summary>Fetches the latest entries; returns an empty list on any failure (error set).</summary>
        public List<WhatsNewEntry> Fetch(out string error)
        {
            // error stays null on success and when the feed is disabled, so callers can tell a
            // failure apart from an empty feed.
            error = null;
            var list = new List<WhatsNewEntry>();
            if (!_cfg.WhatsNewEnabled)
            {
                _log("WhatsNew: disabled via config.");
                return list;
            }
            try
            {
                var sw = Stopwatch.StartNew();
                // A 5-second connect timeout and a 10-second command timeout limit how long an
                // unreachable feed can block the caller; SslMode switches between full certificate
                // and host-name verification and no encryption.
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = _cfg.WhatsNewHost,
                    Port = (uint)_cfg.WhatsNewPort,
                    UserID = _cfg.WhatsNewUser,
                    Password = _cfg.WhatsNewPassword,
                    Database = _cfg.WhatsNewDatabase,
                    CharacterSet = "latin1",
                    SslMode = _cfg.WhatsNewUseSsl ? MySqlSslMode.VerifyFull : MySqlSslMode.None,
                    AllowPublicKeyRetrieval = true,
                    ConnectionTimeout = 5,
                    DefaultCommandTimeout = 10,
                    // Legacy rows may store '0000-00-00 00:00:00' in `posted`, which the ADO.NET
                    // connector rejects as DateTime ("Unable to turn ZeroDateTime ... Convert Zero Datetime=True").
                    AllowZeroDateTime = true,
                    ConvertZeroDateTime = true,
                };
                // The log line reports server, port, database, user and SSL mode, and leaves out
                // the password.
                _log($"WhatsNew: connecting host={builder.Server}:{builder.Port}, db={builder.Database}, user={builder.UserID}, ssl={builder.SslMode}");

                using (var conn = new MySqlConnection(builder.ConnectionString))
                {
                    var connSw = Stopwatch.StartNew();
                    _log("WhatsNew: opening connection...");
                    // Open is timed on its own so the log can tell a slow connect apart from a
                    // slow query.
                    conn.Open();
                    connSw.Stop();
                    _log($"WhatsNew: connection open in {connSw.ElapsedMilliseconds}ms; server={conn.DataSource}, version={conn.ServerVersion}");

                    // NULLIF turns zero dates into NULL, which the reader maps to
                    // DateTime.MinValue, while the zero-date connection options cover any that
                    // still reach the connector. Rows come newest first, at most WhatsNewLimit of
                    // them, and both the server ID and the limit are bound as parameters rather
                    // than placed in the SQL text.
                    const string sql =
                        "SELECT NULLIF(posted,'0000-00-00 00:00:00') AS posted, message FROM whatsnew " +
                        "WHERE serverID = @sid ORDER BY posted DESC LIMIT @lim";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", _cfg.WhatsNewServerID);
                        cmd.Parameters.AddWithValue("@lim", _cfg.WhatsNewLimit);
                        _log($"WhatsNew: executing query (serverID={_cfg.WhatsNewServerID}, limit={_cfg.WhatsNewLimit})...");
                        var qSw = Stopwatch.StartNew();
                        int rows = 0;
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Column 0 is posted and column 1 is message, following the SELECT
                                // order; a NULL message becomes an empty string.
                                DateTime posted = r.IsDBNull(0) ? DateTime.MinValue : r.GetDateTime(0);
                                var e = new WhatsNewEntry
                                {
                                    Posted = posted,
                                    Message = r.IsDBNull(1) ? "" : r.GetString(1),
                                };
                                list.Add(e);
                                rows++;
                            }
                        }
                        qSw.Stop();
                        _log($"WhatsNew: query OK ({rows} rows) in {qSw.ElapsedMilliseconds}ms.");
                    }
                }

                sw.Stop();
                _log($"WhatsNew: done in {sw.ElapsedMilliseconds}ms.");
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                // Only the type and message of the exception and of one level of inner exception
                // are kept; the stack trace is dropped.
                sb.AppendLine(ex.GetType().Name + ": " + ex.Message);
                if (ex.InnerException != null)
                    sb.AppendLine("Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                // TrimEnd removes the newline left by the last AppendLine, so error holds one or
                // two lines with no trailing break.
                error = sb.ToString().TrimEnd();
                _log("WhatsNew ERROR: " + error);
                // Swallowed - never let a remote feed failure block the launcher.
            }
            return list;
        }

        /// <summary>Formats entries as plain text for the feed; empty input returns empty string.</summary>
        public static string FormatForDisplay(List<WhatsNewEntry> items)
        {
            var sb = new StringBuilder();
            foreach (var i in items)
            {
                // Timestamps are printed as yyyy-MM-dd HH:mm on a 24-hour clock; entries with
                // MinValue skip the date line and show only the message.
                string when = i.Posted == DateTime.MinValue ? "" : i.Posted.ToString("yyyy-MM-dd HH:mm");
                if (!string.IsNullOrEmpty(when)) sb.AppendLine(when);
                sb.AppendLine(i.Message ?? "");
                sb.AppendLine();
            }
            // TrimEnd drops the blank line after the last entry, so entries are separated by
            // exactly one blank line and an empty list gives an empty string.
            return sb.ToString().TrimEnd();
        }
    }
}
