/*
 * Wraps one MariaDB connection for SQL written in SQL Server dialect. Every query first goes
 * through Traduzir, which rewrites isnull, TOP and db..table and splits a batch into single
 * statements. Those statements then run in order on the shared connection. A private lock
 * serializes the query methods together with LastSql and LastError. Settings come from constructor
 * arguments, and any missing trailing ones are read from Solus.ini. SqlValue wraps scalar results
 * with null-tolerant conversions, and dbUtils builds quoted literals and next ids on top of the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Draberix.Framework.Core;
using MySqlConnector;

namespace Draberix.Database
{
    public enum enmDatabaseStatus { Disconnected, Connected }

    /// <summary>
    /// getDbDateValue maps Date, DateOnly, onlyDate and DateField to a date, Time and onlyTime to a
    /// time, and every other kind to a full date and time.
    /// </summary>
    public enum enmTypeDateField { Date, Time, DateTime, Complete, DateOnly, DhHrCompleto, WithHour, onlyTime, onlyDate, DateTimeField, DateField }

    public enum enmTypeGenerator { NextReal }

    /// <summary>
    /// DBNull is stored as null, so each conversion returns a default instead of failing: 0,
    /// DateTime.MinValue, an empty string, or false for ToBool.
    /// </summary>
    public class SqlValue
    {
        public object Value;

        public SqlValue(object value) { Value = value == DBNull.Value ? null : value; }

        /// <summary>
        /// Non-null values go through Convert with the invariant culture, so a decimal 2.5 becomes
        /// 2 (round half to even) and a non-numeric string throws.
        /// </summary>
        public int ToInt() { return Value == null ? 0 : Convert.ToInt32(Value, CultureInfo.InvariantCulture); }
        public decimal ToDecimal() { return Value == null ? 0 : Convert.ToDecimal(Value, CultureInfo.InvariantCulture); }
        public DateTime ToDateTime() { return Value == null ? DateTime.MinValue : Convert.ToDateTime(Value, CultureInfo.InvariantCulture); }
        public bool ToBool() { return ConvertType.ToBool(Value); }
        public override string ToString() { return Value == null ? "" : Convert.ToString(Value, CultureInfo.InvariantCulture); }
    }

    // Conexão com o banco Solus (MariaDB). O SQL do sistema, escrito para SQL Server, é traduzido em Traduzir.
    public class DatabaseConnection : IDisposable
    {
        /// <summary>
        /// Stays null if building the connection string throws, for example on a non-numeric port.
        /// If Open fails, it is set but not open. Status reports both cases as Disconnected.
        /// </summary>
        private MySqlConnection conn;
        /// <summary>
        /// Guards the single connection so that one command runs at a time, and keeps LastSql and
        /// LastError tied to the call that set them.
        /// </summary>
        private readonly object trava = new object();

        public enmDatabaseStatus Status
        {
            // Ping makes a round trip on every read; the status is not cached.
            get { lock (trava) return conn != null && conn.State == ConnectionState.Open && conn.Ping() ? enmDatabaseStatus.Connected : enmDatabaseStatus.Disconnected; }
        }
        public string ServerName { get; private set; }
        public string Database { get; private set; }
        /// <summary>
        /// Always holds five entries: server, database, port, user, password. FindDbSupervisorPdv
        /// reuses them.
        /// </summary>
        public string[] ConnectionParams { get; private set; }
        public string LastSql { get; private set; }
        /// <summary>
        /// Only catch blocks assign this and nothing clears it, so after a success it may still
        /// hold an earlier error.
        /// </summary>
        public string LastError { get; private set; }

        // Ordem dos parâmetros: servidor, banco, porta, usuário, senha. Os que faltam vêm do arquivo Solus.ini.
        public DatabaseConnection() : this(new string[0]) { }
        public DatabaseConnection(string server, string database, string port) : this(new[] { server, database, port }) { }
        public DatabaseConnection(string server, string database, string port, string user) : this(new[] { server, database, port, user }) { }
        public DatabaseConnection(string server, string database, string port, string user, string password) : this(new[] { server, database, port, user, password }) { }

        private DatabaseConnection(string[] args)
        {
            // Each Config call rereads Solus.ini.
            string[] cfg = { Config("Servidor"), Config("Banco"), Config("Porta"), Config("Usuario"), Config("Senha") };
            // Passed arguments replace the first entries, and an empty-string argument replaces
            // one too. Example: the three-argument constructor keeps the user and password from
            // Solus.ini.
            Array.Copy(args, cfg, args.Length);
            ConnectionParams = cfg;
            ServerName = cfg[0];
            Database = cfg[1];
            try
            {
                conn = new MySqlConnection(new MySqlConnectionStringBuilder
                {
                    Server = cfg[0], Database = cfg[1], Port = uint.Parse(cfg[2] == "" ? "3306" : cfg[2]), UserID = cfg[3], Password = cfg[4],
                    ConvertZeroDateTime = true, AllowUserVariables = true, CharacterSet = "utf8mb4", AutoEnlist = false
                }.ConnectionString);
                conn.Open();
                // With backslashes treated as ordinary characters, doubled quotes are the only
                // escape inside literals. That matches QuotedStr, ToQuoted and the literal
                // scanning in Traduzir. This also replaces any other sql_mode flags for the
                // session.
                new MySqlCommand("SET SESSION sql_mode = 'NO_BACKSLASH_ESCAPES'", conn).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Connection failures never leave the constructor as exceptions; callers must
                // check Status or LastError.
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// Returns the trimmed value of the first line that starts with key= (case-insensitive). A
        /// missing file or key gives an empty string. Because the '=' is required, Banco does not
        /// match a BancoSupervisor line.
        /// </summary>
        public static string Config(string chave)
        {
            string arq = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Solus.ini");
            if (File.Exists(arq))
                foreach (string linha in File.ReadAllLines(arq))
                    if (linha.StartsWith(chave + "=", StringComparison.OrdinalIgnoreCase))
                        return linha.Substring(chave.Length + 1).Trim();
            return "";
        }

        public DataSet AsDataset(string sql)
        {
            return AsDataset(sql, "Table");
        }

        /// <summary>
        /// Each translated statement fills its own table: tableName first, then tableName1,
        /// tableName2 and so on. Example: "select a from x select b from y" fills Table and Table1.
        /// Errors are stored in LastError and rethrown.
        /// </summary>
        public DataSet AsDataset(string sql, string tableName)
        {
            DataSet ds = new DataSet();
            lock (trava)
            {
                LastSql = sql;
                try
                {
                    List<string> comandos = Traduzir(sql);
                    for (int i = 0; i < comandos.Count; i++)
                        new MySqlDataAdapter(comandos[i], conn).Fill(ds, i == 0 ? tableName : tableName + i);
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    throw;
                }
            }
            return ds;
        }

        /// <summary>
        /// Every statement of the batch runs, but only the last one's scalar (first column of the
        /// first row) is returned. There is no catch here, so errors propagate without setting
        /// LastError.
        /// </summary>
        public SqlValue SQL(string sql)
        {
            lock (trava)
            {
                LastSql = sql;
                object ret = null;
                foreach (string cmd in Traduzir(sql))
                    ret = Comando(cmd).ExecuteScalar();
                return new SqlValue(ret);
            }
        }

        public bool ToModify(string sql)
        {
            long id;
            return Executar(sql, out id);
        }

        /// <summary>
        /// id ends as LastInsertedId of the last statement run. The method returns false at the
        /// first failing statement. No transaction is opened here, so earlier statements of the
        /// batch are not rolled back.
        /// </summary>
        public bool Executar(string sql, out long id)
        {
            id = 0;
            lock (trava)
            {
                LastSql = sql;
                try
                {
                    foreach (string cmd in Traduzir(sql))
                    {
                        MySqlCommand c = Comando(cmd);
                        c.ExecuteNonQuery();
                        id = c.LastInsertedId;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the shared connection; every caller already holds trava.
        /// </summary>
        private MySqlCommand Comando(string sql)
        {
            return new MySqlCommand(sql, conn);
        }

        /// <summary>
        /// Reads the server's clock, not the local one.
        /// </summary>
        public DateTime DateTimeServer()
        {
            return SQL("SELECT NOW()").ToDateTime();
        }

        /// <summary>
        /// Returns unquoted text in invariant format, so the caller supplies the quotes.
        /// </summary>
        public string getDbDateValue(enmTypeDateField kind, DateTime value)
        {
            switch (kind)
            {
                case enmTypeDateField.Date:
                case enmTypeDateField.DateOnly:
                case enmTypeDateField.onlyDate:
                case enmTypeDateField.DateField:
                    return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case enmTypeDateField.Time:
                case enmTypeDateField.onlyTime:
                    return value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                default:
                    return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The clause is simply appended, so sql must not end in ';' or already carry a LIMIT.
        /// </summary>
        public string getSqlLimitandoRegistros(string sql, int max)
        {
            return sql + " LIMIT " + max;
        }

        public string getDateTimeConcatenado(string dateColumn, string timeColumn)
        {
            return "TIMESTAMP(DATE(" + dateColumn + "), TIME(" + timeColumn + "))";
        }

        /// <summary>
        /// IFNULL makes an empty table yield 1; otherwise the result is the highest id plus one,
        /// e.g. max 41 gives 42.
        /// </summary>
        public int GetNextIdFromTable(string table, string idColumn)
        {
            return SQL("SELECT IFNULL(MAX(" + idColumn + "), 0) + 1 FROM " + table).ToInt();
        }

        /// <summary>
        /// Opens the database named by the BancoSupervisor key on the same server, port and
        /// credentials. Returns null when the key is missing or that connection is not up.
        /// </summary>
        public DatabaseConnection FindDbSupervisorPdv()
        {
            string banco = Config("BancoSupervisor");
            if (banco == "") return null;
            DatabaseConnection sup = new DatabaseConnection(new[] { ConnectionParams[0], banco, ConnectionParams[2], ConnectionParams[3], ConnectionParams[4] });
            return sup.Status == enmDatabaseStatus.Connected ? sup : null;
        }

        public void Dispose()
        {
            if (conn != null) conn.Dispose();
        }

        // T-SQL -> MariaDB (fora dos literais): isnull(a,b), select top N, banco..tabela e lotes de vários SELECTs sem ';'.
        public static List<string> Traduzir(string sql)
        {
            // The alternation matches whole quoted literals first and returns them unchanged, so
            // isnull( is rewritten only outside strings. Example: isnull(a,'isnull(') becomes
            // ifnull(a,'isnull(').
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'|\bisnull\s*\(", m => m.Value[0] == '\'' ? m.Value : "ifnull(", RegexOptions.IgnoreCase);
            // Uses the same literal skip; one word character is captured on each side and the two
            // dots become one, e.g. solus..CDPRODUTOS becomes solus.CDPRODUTOS.
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'|(\w)\.\.\s*(\w)", m => m.Value[0] == '\'' ? m.Value : m.Groups[1].Value + "." + m.Groups[2].Value);
            List<string> comandos = new List<string>();
            StringBuilder atual = new StringBuilder();
            // Parenthesis depth, so that splits happen only at the top level and never inside
            // subqueries.
            int nivel = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    // Finds the closing quote while skipping each '' pair. An unterminated literal
                    // runs to the end of the text, and the whole literal is copied unchecked.
                    int fim = sql.IndexOf('\'', i + 1);
                    while (fim >= 0 && fim + 1 < sql.Length && sql[fim + 1] == '\'') fim = sql.IndexOf('\'', fim + 2);
                    if (fim < 0) fim = sql.Length - 1;
                    atual.Append(sql, i, fim - i + 1);
                    i = fim;
                    continue;
                }
                if (c == '(') nivel++;
                if (c == ')') nivel--;
                // A top-level SELECT starts a new statement only if the current one begins with
                // select and does not end in UNION [ALL] or INSERT INTO t (cols). Thus "select 1
                // select 2" splits in two, while "select 1 union select 2" stays whole.
                bool novoSelect = nivel == 0 && Palavra(sql, i, "select") && atual.ToString().Trim().StartsWith("select", StringComparison.OrdinalIgnoreCase)
                                  && !Regex.IsMatch(atual.ToString(), @"\b(union(\s+all)?|insert\s+into\s+\S+(\s*\([^)]*\))?)\s*$", RegexOptions.IgnoreCase);
                // A ';' ends the statement and is dropped. A new SELECT flushes the buffer, and
                // its 's' is appended to the next statement.
                if (c == ';' && nivel == 0 || novoSelect)
                {
                    comandos.Add(atual.ToString());
                    atual.Clear();
                    if (c == ';') continue;
                }
                atual.Append(c);
            }
            comandos.Add(atual.ToString());
            // Blank pieces are removed, so empty input or a trailing ';' adds no statement. An
            // empty list makes SQL return a null value and Executar return true.
            comandos.RemoveAll(s => s.Trim() == "");
            return comandos.ConvertAll(Top);
        }

        /// <summary>
        /// Matches case-insensitively at i with word boundaries, where letters, digits and '_'
        /// count as word characters, so "myselect" and "select_x" do not match.
        /// </summary>
        private static bool Palavra(string sql, int i, string palavra)
        {
            return string.Compare(sql, i, palavra, 0, palavra.Length, StringComparison.OrdinalIgnoreCase) == 0
                   && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_')
                   && (i + palavra.Length >= sql.Length || !char.IsLetterOrDigit(sql[i + palavra.Length]) && sql[i + palavra.Length] != '_');
        }

        /// <summary>
        /// Turns "select top N " into "select " and puts " limit N" at the end of that select's
        /// scope. The scope ends at the ')' closing the enclosing parenthesis, or at the end of the
        /// text. Example: (select top 1 a from t) becomes (select a from t limit 1). The search
        /// restarts from the beginning after each rewrite.
        /// </summary>
        private static string Top(string sql)
        {
            Match m = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            while (m.Success)
            {
                int nivel = 0, fim = m.Index + m.Length;
                for (; fim < sql.Length && nivel >= 0; fim++)
                    if (sql[fim] == '(') nivel++;
                    else if (sql[fim] == ')') nivel--;
                // The loop has already stepped past the closing ')', so this moves back to place
                // the limit before it.
                if (nivel < 0) fim--;
                sql = sql.Substring(0, m.Index) + "select " + sql.Substring(m.Index + m.Length, fim - m.Index - m.Length) + " limit " + m.Groups[1].Value + sql.Substring(fim);
                m = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            }
            return sql;
        }
    }

    public class dbUtils
    {
        private DatabaseConnection db;

        public dbUtils(DatabaseConnection db)
        {
            this.db = db;
        }

        /// <summary>
        /// Doubles embedded quotes, and null becomes ''. Example: d'agua becomes 'd''agua'.
        /// </summary>
        public string QuotedStr(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Delegates to GetNextIdFromTable.
        /// </summary>
        public int GeneratorID(string table, string idColumn, enmTypeGenerator kind)
        {
            return db.GetNextIdFromTable(table, idColumn);
        }
    }
}
