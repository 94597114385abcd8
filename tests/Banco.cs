/*
 * Builds a fresh database from a SQL script on the local MariaDB, with port and credentials from
 * Solus.ini. Parallel runs are turned off for the assembly because tests reuse fixed database
 * names on the same server.
 */
using System;
using System.IO;
using Draberix.Database;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes
{
    // Cria um banco novo com db/solus.sql (e db/supervisor.sql) no MariaDB do Solus.ini.
    public static class Banco
    {
        public static string Raiz
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(d, "db", "solus.sql"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        public static DatabaseConnection Novo(string nome, string script = "solus.sql")
        {
            // The whole script goes as one command. The DROP makes each call start empty, and the
            // USE points the rest of the script at the new database.
            Executar("DROP DATABASE IF EXISTS " + nome + "; CREATE DATABASE " + nome + "; USE " + nome + ";\n" +
                     File.ReadAllText(Path.Combine(Raiz, "db", script)));
            // The three-argument constructor takes the user and password from Solus.ini.
            return new DatabaseConnection("127.0.0.1", nome, DatabaseConnection.Config("Porta"));
        }

        public static void Executar(string sql)
        {
            // No database is named, so DROP and CREATE can run before the target exists.
            using (var c = new MySqlConnection("Server=127.0.0.1;Port=" + DatabaseConnection.Config("Porta") + ";User ID=" +
                DatabaseConnection.Config("Usuario") + ";Password=" + DatabaseConnection.Config("Senha") + ";AllowUserVariables=true;AutoEnlist=false"))
            {
                c.Open();
                new MySqlCommand(sql, c).ExecuteNonQuery();
            }
        }
    }
}
