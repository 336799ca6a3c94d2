/*
 * Rebuilds an empty PostgreSQL database for each test class run and gives the tests raw access to
 * it. The constructor drops and recreates backend_test through the postgres maintenance database,
 * runs the schema script, then seeds clients, client groups and workflow definitions. Execute and
 * Ids use one data source over the same database that Context serves to the code under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GALLANIX.WebServer.Services;
using Npgsql;

namespace WebServer.Tests
{
    // A fresh database with the schema and the few entities that the tests select from.
    public class DatabaseFixture
    {
        /// <summary>
        /// Each use appends a database name: postgres for maintenance, backend_test for everything
        /// else.
        /// </summary>
        private const string Server = "Host=localhost;Username=backend;Password=backend;Database=";
        private readonly NpgsqlDataSource dataSource = NpgsqlDataSource.Create(Server + "backend_test");
        public AppFolderConfigDbContext Context { get; } = new AppFolderConfigDbContext(Server + "backend_test");

        public DatabaseFixture()
        {
            using (NpgsqlDataSource postgres = NpgsqlDataSource.Create(Server + "postgres"))
            {
                // The force option ends sessions still attached to backend_test, so leftovers from
                // an earlier run cannot block the drop.
                postgres.CreateCommand("drop database if exists backend_test with (force)").ExecuteNonQuery();
                postgres.CreateCommand("create database backend_test").ExecuteNonQuery();
            }
            // The script is located relative to the test output folder, five levels up and then
            // into src/WebServer.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../src/WebServer/schema.sql")));
            // The inserts name no columns, so they follow the schema's column order.
            Execute(@"insert into app_client values (1, 'commserve'), (2, 'alpha'), (3, 'beta'), (4, 'gamma');
                insert into app_clientgroup values (1, 'Laptops'), (2, 'Servers');
                insert into app_clientgroup_client values (1, 2), (1, 3), (2, 4);
                insert into WF_Definition values (1, 'Backup daily', true, 1), (2, 'Backup weekly', false, 2), (3, 'Restore', true, 2);");
        }

        public void Execute(string sql)
        {
            dataSource.CreateCommand(sql).ExecuteNonQuery();
        }

        /// <summary>
        /// The query must not carry its own order by, since one is appended; rows come back sorted
        /// by the first column, which is read as int32.
        /// </summary>
        public List<int> Ids(string sql)
        {
            List<int> ids = new List<int>();
            using (NpgsqlDataReader reader = dataSource.CreateCommand(sql + " order by 1").ExecuteReader())
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32(0));
                }
            }
            return ids;
        }
    }
}
