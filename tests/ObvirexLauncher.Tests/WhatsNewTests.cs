/*
 * Checks the news service. The default limit must return the three newest messages, newest first.
 * A limit of 10 must return all four, with the undated one last. Disabling the service must log
 * one line and connect nowhere. A closed port, or SSL without a trusted certificate, must give no
 * items and a non-empty error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace melritec.Tests
{
    /// <summary>Against the MariaDB and sample rows of stubs/whatsnew-db.sh.</summary>
    public class WhatsNewTests
    {
        [Fact]
        public void Fetch_ReturnsTheServersNewestEntries_UpToLimit()
        {
            TestEnv.NewRoot();
            string error;
            var items = new WhatsNewService(Config.Load()).Fetch(out error);
            Assert.Null(error);
            Assert.Equal(new[] { "Winter event: the frozen pass is open.", "Patch 1.4: the intro level loads faster.", "Server 1 moved to new hardware." },
                items.Select(i => i.Message));
            Assert.Equal(new DateTime(2026, 11, 20, 18, 0, 0), items[0].Posted);

            TestEnv.WithSettings(() =>
            {
                string err;
                var all = new WhatsNewService(Config.Load()).Fetch(out err);
                Assert.Null(err);
                Assert.Equal(4, all.Count);
                // The fourth row carries DateTime.MinValue, and FormatForDisplay prints it with no
                // date line, so the text ends with its bare message.
                Assert.Equal(DateTime.MinValue, all[3].Posted);
                string text = WhatsNewService.FormatForDisplay(all);
                // Each dated entry is a yyyy-MM-dd HH:mm line followed by its message, and entries
                // are separated by a blank line.
                Assert.Contains("2026-08-15 12:00" + Environment.NewLine + "Server 1 moved to new hardware." + Environment.NewLine +
                                Environment.NewLine + "Welcome to Obvirex!", text);
                Assert.EndsWith("Welcome to Obvirex!", text);
            }, "WhatsNew.Limit", "10");
        }

        [Fact]
        public void Fetch_WhenDisabled_OpensNoConnection()
        {
            TestEnv.NewRoot();
            TestEnv.WithSettings(() =>
            {
                var log = new List<string>();
                string error;
                Assert.Empty(new WhatsNewService(Config.Load(), log.Add).Fetch(out error));
                Assert.Null(error);
                Assert.Equal(new[] { "WhatsNew: disabled via config." }, log);
            }, "WhatsNew.Enabled", "false");
        }

        [Fact]
        public void Fetch_WithNoServerOrNoVerifiedSsl_ReturnsNothingAndTheError()
        {
            TestEnv.NewRoot();
            CrossAppDomainDelegate fails = () =>
            {
                string error;
                Assert.Empty(new WhatsNewService(Config.Load()).Fetch(out error));
                Assert.False(string.IsNullOrEmpty(error));
            };
            // Port 1 is expected to have no server, so the failed connection must come back as an
            // error rather than an exception.
            TestEnv.WithSettings(fails, "WhatsNew.Port", "1");
            // The scratch server has no trusted certificate, so SSL on must not fall back to plain text.
            TestEnv.WithSettings(fails, "WhatsNew.UseSsl", "true");
        }
    }
}
