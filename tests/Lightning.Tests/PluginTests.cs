/*
 * Loads the plug-in beside the example host and checks its effects from outside. It looks for the
 * tables in the SQLite file in the output folder, for a pipe client able to connect, and for an
 * order fed through the host being stored. Query opens a fresh connection per call and returns the
 * first column of every row as a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.LightningKVS;
using Brarovo.MessageChannel.Client.Client;
using ExampleHost;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Lightning.Tests
{
    public class PluginTests
    {
        private static List<string> Query(string sql, Guid? id = null)
        {
            using var connection = new SqliteConnection("Data Source=" + Path.Combine(AppContext.BaseDirectory, "LightningKVS.db"));
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // @Id is always bound, as an empty string when no id is given. Statements that do not
            // use it are unaffected.
            command.Parameters.AddWithValue("@Id", id?.ToString() ?? string.Empty);
            using var reader = command.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                // GetString(0) requires the first column of the query to be text.
                rows.Add(reader.GetString(0));
            }
            return rows;
        }

        [Fact]
        public void PluginLoadsWithTheSampleSettingsOpensItsPipeAndStoresAnOrder()
        {
            // Relative paths then resolve against the test output folder, the same folder Query
            // reads the database from.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            var host = Program.Start(out var balancer);
            using (new LightningKVSPlugin())
            {
                var tables = Query("SELECT name FROM sqlite_master WHERE type = 'table'");
                // Superset allows the plug-in to create further tables beyond these four.
                Assert.Superset(new HashSet<string> { "OrderInfoCashed", "FiscalStates", "BumpStates", "BumpInfos" }, tables.ToHashSet());

                var client = new PipeClient(PipeConnection.KvsNamedPipeServer);
                // A successful connection within 5000 shows the pipe is open. The client is
                // stopped at once, since only the connection is tested.
                Assert.True(client.Start(5000));
                client.Stop();

                var order = Program.Feed(host, balancer, new OrderEntry
                {
                    Number = 555,
                    Items = { new ItemEntry { Name = "Бургер" } },
                    Terminals = { "KVS111" }
                });
                // The order is stored some time after Feed returns, so the test polls every 100 ms
                // for up to 15 s.
                var until = DateTime.Now.AddSeconds(15);
                while (!Query("SELECT Id FROM OrderInfoCashed WHERE Id = @Id", order.Id).Any())
                {
                    Assert.True(DateTime.Now < until, "the order was not stored");
                    Thread.Sleep(100);
                }
            }
        }
    }
}
