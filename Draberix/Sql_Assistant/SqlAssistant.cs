/*
 * Collects column and value pairs as ready-formatted SQL literals and turns them into one INSERT
 * or UPDATE on Table. Fields build up in call order until Clear, and each value is formatted when
 * it is added, not when the statement runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Draberix.Database;

namespace Draberix.Sql_Assistant
{
    public class SqlAssistant
    {
        private DatabaseConnection db;
        private List<KeyValuePair<string, string>> campos = new List<KeyValuePair<string, string>>();

        public string Table { get; set; }

        public SqlAssistant(DatabaseConnection db) : this(db, "") { }

        public SqlAssistant(DatabaseConnection db, string table)
        {
            this.db = db;
            Table = table;
        }

        public void Clear()
        {
            campos.Clear();
        }

        public void AddField(string field, object value)
        {
            string valor;
            // Formats by type: null or DBNull becomes NULL, bool becomes 'S' or 'N', DateTime uses
            // the database date format, an enum becomes its integer, and text has quotes doubled,
            // so it's becomes 'it''s'. Any other type uses invariant culture, so 1.5m becomes 1.5.
            if (value == null || value == DBNull.Value) valor = "NULL";
            else if (value is bool) valor = (bool)value ? "'S'" : "'N'";
            else if (value is DateTime) valor = "'" + db.getDbDateValue(enmTypeDateField.DateTime, (DateTime)value) + "'";
            else if (value is Enum) valor = Convert.ToInt32(value).ToString();
            else if (value is string || value is char) valor = "'" + value.ToString().Replace("'", "''") + "'";
            else valor = Convert.ToString(value, CultureInfo.InvariantCulture);
            campos.Add(new KeyValuePair<string, string>(field, valor));
        }

        public void AddField(string field, enmTypeDateField kind, DateTime value)
        {
            // Lets the caller choose the date kind; the object overload always uses DateTime.
            campos.Add(new KeyValuePair<string, string>(field, "'" + db.getDbDateValue(kind, value) + "'"));
        }

        public bool Insert()
        {
            int id;
            return Insert(out id, "");
        }

        public bool Insert(string keyColumn)
        {
            int id;
            return Insert(out id, keyColumn);
        }

        public bool Insert(out int id, string keyColumn)
        {
            long novo;
            // Columns and values are joined in the same order they were added, so each name lines
            // up with its value.
            bool ok = db.Executar("INSERT INTO " + Table + " (" + string.Join(", ", campos.Select(c => c.Key)) +
                                  ") VALUES (" + string.Join(", ", campos.Select(c => c.Value)) + ")", out novo);
            // id is the value Executar reports through its out parameter, narrowed from long to
            // int.
            id = (int)novo;
            return ok;
        }

        public bool Update(string whereClause)
        {
            // whereClause is appended as given after a space. An empty clause updates every row,
            // which is what ParamStv.Save depends on.
            return db.ToModify("UPDATE " + Table + " SET " + string.Join(", ", campos.Select(c => c.Key + " = " + c.Value)) + " " + whereClause);
        }
    }
}
