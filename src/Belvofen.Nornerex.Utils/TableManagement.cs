using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Belvofen.Nornerex.Utils
{
    /// <summary>
    /// Clase que gestiona las tablas en SQLite. Permite la creación, modificación y eliminuación de tablas.
    /// </summary>
    public class TableManagement
    {
        /// <summary>
        /// Lista de palabras reservadas en SQLite.
        /// </summary>
        public static string[] _sqlLiteReservedWords = {"VALUES"};

        /// <summary>
        /// Comprueba si una tabla ya existe o no. En caso de no existir la crea. En caso de existir comprueba que todas las columnas sean correctas. En caso de error modificar la tabla 
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="table">Estructura con la definición de la tabla que debe existir</param>
        /// <returns>Retorna 0: No se ha podido crear / 1: Estructura correcta / 2: Estructura Modificada / 3: Estructura Creada</returns>
        public static int MakeAndCompareTable(SQLiteConnection db, TableProperties table)
        {
            // If the schema can't be read, nothing is created or compared and 0 is returned.
            List<TableProperties> tables;
            if (!GetTablesInfo(db, out tables))
            {
                 return 0;
            }

            foreach (TableProperties cTable in tables)
            {
                // Table names match ignoring case, so "Orders" and "ORDERS" count as the same
                // table.
                if (string.Compare(table.Name, cTable.Name, true) == 0)
                {
                    // Any differing, extra or missing column leads to a full rebuild of the table,
                    // never to an in-place ALTER.
                    if (!CompareColumns(db, cTable.Columns, table.Columns))
                    {
                        if (!UpdateTable(db, table))
                        {
                            return 0;
                        }
                        return 2; // Error al comparar. Modifico estructura.
                    }
                    return 1;
                }
            }
            
            // No existe la tabla. Se crea.
            if (!CreateTable(db, table))
            {
                return 0;
            }

            // Return codes: 0 failure, 1 unchanged, 2 rebuilt, 3 created.
            return 3;
        }

        /// <summary>
        /// Función que recoge la estructura de todas las tablas y columnas en un a base de datos.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="tables">Vector de Tablas. <see cref="TableProperties"/></param>
        /// <returns> Retorna true si ha obtenido la estructura sin errores.</returns>
        public static bool GetTablesInfo(SQLiteConnection db, out List<TableProperties> tables)
        {

            // tables is always assigned; when false is returned it holds only the tables read
            // before the failure.
            tables = new List<TableProperties>();

            DataTable tableInfo = db.GetSchema("Tables");
            {
                foreach (DataRow row in tableInfo.Rows)
                {
                    string tableName = row["Table_Name"].ToString();
                    List<ColumnProperties> columns;
                    // One table whose columns can't be read fails the whole call.
                    if (!GetColumns(db, tableName, out columns))
                    {
                        return false;
                    }
                    tables.Add(new TableProperties(tableName, columns));
                }
            }

            return true;
        }

        /// <summary>
        /// Comprueba si una tabla existe dentro de la base de datos.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="table">Tabla a buscar</param>
        /// <returns>Retorna true si la tabla existe</returns>
        public static bool ExistsTable(SQLiteConnection db, string table)
        {
            DataTable tableInfo = db.GetSchema("Tables");
            {
                // The name is matched through a DataTable filter expression on the schema rows,
                // not through SQLite.
                DataRow[] rows = tableInfo.Select(string.Format("Table_Name = '{0}'", table));
                return rows.Length > 0;
            }
        }

        /// <summary>
        /// Compara la lista de columnas de una tabla existente con esa misma lista de columnas d euna tabla que debe quedar.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="tmpcolumns">Columnas actuales</param>
        /// <param name="columns">Columnas de la nueva tabla</param>
        /// <returns></returns>
        public static bool CompareColumns(SQLiteConnection db, List<ColumnProperties> tmpcolumns, List<ColumnProperties> columns)
        {
            // Two passes: first, every wanted column must exist with equal properties; then no
            // current column may be left over. Column order is never compared.
            foreach (ColumnProperties column in columns)
            {
                bool found = false;
                foreach (ColumnProperties tmprow in tmpcolumns)
                {
                    // Column names match ignoring case, as table names do.
                    if (string.Compare(column.Name, tmprow.Name, true) == 0)
                    {
                        found = true;

                        // IsEqual decides which properties count; any mismatch means a rebuild.
                        if (!column.IsEqual(tmprow))
                        {
                            return false;
                        }
                        // Only the first current column with that name is compared.
                        break;
                    }
                }
                if (!found)
                {
                    return false;
                }
            }

            // This pass checks names only, because properties were already compared above.
            foreach (ColumnProperties tmprow in tmpcolumns)
            {
                bool found = false;
                foreach (ColumnProperties column in columns)
                {
                    if (string.Compare(column.Name, tmprow.Name, true) == 0)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    return false;
                }
            }


            // Also true when both lists are empty.
            return true;
        }

        /// <summary>
        /// Modifica una tabla estructura una nueva tabla y copiando todos los valores de la antigua en la nueva.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="mytable">Tabla con su nueva estructura.</param>
        /// <returns>Retorna true si ha ido todo bien</returns>
        private static bool UpdateTable(SQLiteConnection db, TableProperties mytable)
        {
            Trace.TraceInformation("TableManagement.UpdateTable: Update table '" + mytable.Name + ".");             
            Stopwatch timer = Stopwatch.StartNew();
            
            // The temporary table is the name plus "TMP", e.g. "Orders" gives "OrdersTMP", and it
            // gets no indexes. An existing table with that name makes the first step fail.
            TableProperties tableTmp = new TableProperties(mytable.Name + "TMP", mytable.Columns);

            // Todo en una transacción: si falla un paso, la tabla queda como estaba y no queda la temporal.
            using SQLiteTransaction transaction = db.BeginTransaction();

            // Cre la tabla temporal
            if (!CreateTable(db, tableTmp, false))
            {
                // Returning before Commit disposes the transaction, which rolls back every step
                // done so far.
                return false;
            }

            // Copio los datos de la tabla a la temporal
            if (!CopyValuesFromTable(db, mytable, tableTmp))
            {
                // The temporary table already has the new layout, so old columns missing from it
                // are dropped here and new ones take their default.
                return false;
            }

            // Borro la tabla antigua
            if (!RemoveTable(mytable.Name, db))
            {
                // The old table must be gone before a table with the same name can be created.
                return false;
            }

            // Creo la tabla nueva
            if (!CreateTable(db, mytable))
            {
                // This call also builds the indexes, which the temporary table went without.
                return false;
            }

            // Copio los datos de la tabla temporal a la nueva 
            if (!CopyValuesFromTable(db, tableTmp, mytable))
            {
                // Both sides share one layout, so values only pass through the per-type conversion
                // again.
                return false;
            }

            // Borro la tabla temporal.
            if (!RemoveTable(tableTmp.Name, db))
            {
                return false;
            }
            // Reached only when all six steps succeeded.
            transaction.Commit();

            timer.Stop();
            Trace.TraceInformation("TableManagement.UpdateTable: Update table '" + mytable.Name + "' in " + timer.ElapsedMilliseconds.ToString() +" ms.");     

            return true;
        }

        /// <summary>
        /// Obtiene las clave primarias de una tabla.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="table">Tabla</param>
        /// <param name="listKeys">Listado de columnas que son clave primaria</param>
        /// <returns></returns>
        public static bool GetPrimaryKeysFromTable(SQLiteConnection db, string table, out List<string> listKeys)
        {
            // listKeys is always assigned; it is empty on failure.
            listKeys = new List<string>();
            try
            {
                DataTable dt = new DataTable();
                SQLiteCommand cmd = new SQLiteCommand("pragma table_info(" + table + ")", db);
                SQLiteDataAdapter adap = new SQLiteDataAdapter();
                adap.SelectCommand = cmd;
                adap.Fill(dt);

                foreach (DataRow drow in dt.Rows)
                {
                    // pk is 0 for non-key columns and the 1-based position within the primary key
                    // otherwise, so comparing with "1" keeps only the first column of a composite
                    // key.
                    if (drow["pk"].ToString() == "1")
                    {
                        listKeys.Add(drow["name"].ToString());
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("DB.GetPrimaryKeysFromTable: Can´t get primary keys: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Obtiene un list dearray de columnas de una tabla.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="table">Tabla a obtener</param>
        /// <param name="cl">Array de columnas obtenidso.</param>
        /// <returns>Retorna true si ha tenido éxito.</returns>
        public static bool GetColumns(SQLiteConnection db, string table, out List<ColumnProperties> cl)
        {
            // cl is always assigned; when false is returned it holds only the columns read so far.
            cl = new List<ColumnProperties>();
            try
            {
                DataTable dt = new DataTable();
                SQLiteCommand cmd = new SQLiteCommand("pragma table_info(" + table + ")", db);
                SQLiteDataAdapter adap = new SQLiteDataAdapter();
                adap.SelectCommand = cmd;
                adap.Fill(dt);

                foreach (DataRow drow in dt.Rows)
                {
                    ColumnProperties c = new ColumnProperties(drow["name"].ToString());

                    // Clave primaria.
                    c.Key = false;
                    string key = drow["pk"].ToString();
                    if (key.Length > 0)
                    {
                        // Any positive pk marks a key column, including each part of a composite
                        // key.
                        if (Convert.ToInt32(key) > 0)
                        {
                            c.Key = true;
                        }
                    }

                    // The declared type text is mapped loosely; unrecognised types become Varchar.
                    c.Type = ConvertToDataType(drow["type"].ToString());
                    // dflt_value is DBNull when no default was declared, and its ToString() gives
                    // "", which this class treats as no default.
                    c.Default = drow["dflt_value"].ToString();
                    // Only integer columns get the AUTOINCREMENT check, at the cost of one more
                    // query each.
                    if (c.Type == DataType.Integer)
                    {
                        // Comprobamos si este entero es de autoincremento.
                        c.AutoIncrement = IsAutomaticInc(db, table, c.Name);
                    }
                    cl.Add(c);
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("DB.GetColumns: Can´t get primary keys: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Comprueba si una columna de una tabla es autoincremento.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="table">Tabla</param>
        /// <param name="column">Columna</param>
        /// <returns>Retorna true si se trata de autoincremento</returns>
        private static bool IsAutomaticInc(SQLiteConnection db, string table, string column)
        {
            try
            {
                DataTable dt = new DataTable();
                SQLiteCommand cmd = new SQLiteCommand("SELECT sql FROM sqlite_master WHERE name=@name AND type='table'", db);
                cmd.Parameters.AddWithValue("@name", table);
                SQLiteDataAdapter adap = new SQLiteDataAdapter();
                adap.SelectCommand = cmd;
                adap.Fill(dt);
                if (dt.Rows.Count == 1)
                {
                    string valores = dt.Rows[0]["sql"].ToString();
                    // The text after the first '(' is split on ',', so a comma inside a
                    // definition, such as in a default text or a key list, splits it into pieces.
                    valores = valores.Substring(valores.IndexOf('(') + 1);
                    string[] sColumnDefs = valores.Split(',');
                    foreach (string sColumnDef in sColumnDefs)
                    {
                        // The keyword checks are case-sensitive, matching the upper-case text
                        // ColumnDesc writes.
                        if (sColumnDef.Contains("PRIMARY KEY") && sColumnDef.Contains("AUTOINCREMENT"))
                        {
                            string sColumnName = sColumnDef.Replace("\r", "");
                            sColumnName = sColumnName.Replace("\n", "");
                            // Stripping the keywords leaves only the name, e.g. "Id INTEGER
                            // PRIMARY KEY AUTOINCREMENT NOT NULL" becomes "Id".
                            sColumnName = Regex.Replace(sColumnName, "PRIMARY KEY", "", RegexOptions.IgnoreCase);
                            sColumnName = Regex.Replace(sColumnName, "AUTOINCREMENT", "", RegexOptions.IgnoreCase);
                            sColumnName = Regex.Replace(sColumnName, "NOT NULL", "", RegexOptions.IgnoreCase);
                            sColumnName = Regex.Replace(sColumnName, "INTEGER", "", RegexOptions.IgnoreCase);
                            sColumnName = sColumnName.Trim();
                            string col = ParseName(column.ToLower());
                            // The name may be stored bare or in brackets, e.g. "[values]" for a
                            // reserved word.
                            if (col == sColumnName.ToLower() || "[" + col + "]" == sColumnName.ToLower())
                            {
                                return true;
                            }
                            // Only the first definition holding both keywords decides, since
                            // SQLite allows AUTOINCREMENT only on the one INTEGER PRIMARY KEY.
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("DB.IsAutomaticInc: Can´t get primary keys: " + e.Message);
                return false;
            }

            // Also reached when the table is not found exactly once.
            return false;
        }

        /// <summary>
        /// Convierte un texto cualquiera a un tipo <see cref="DataType"/>
        /// </summary>
        /// <param name="val">Valor a convertir</param>
        /// <returns>Retorna <see cref="DataType"/></returns>
        public static DataType ConvertToDataType(string val)
        {
            // The whole type text must match, ignoring case, so "INTEGER(10)" or "REAL" fall
            // through to Varchar.
            if (string.Compare(val, "INTEGER", true) == 0)
            {
                return DataType.Integer;
            }
            if (string.Compare(val, "DOUBLE", true) == 0)
            {
                return DataType.Double;
            }
            if (string.Compare(val, "DATETIME", true) == 0)
            {
                return DataType.DateTime;
            }
            if (string.Compare(val, "INT", true) == 0)
            {
                return DataType.Integer;
            }

            // Any other text, including an empty type, is Varchar.
            return DataType.Varchar;
        }

        /// <summary>
        /// Añade una columna a una tabla determinada.
        /// </summary>
        /// <param name="db">Base de datos</param>
        /// <param name="table">Tabla</param>
        /// <param name="cl">Definición de la columna</param>
        /// <returns>Retorna true si el proceso se ha realizado correctamente.</returns>
        public static bool AddColumn(SQLiteConnection db, string table, ColumnProperties cl)
        {
            try
            {
                Trace.TraceInformation("ADD COLUMN: " + cl.Name);
                // ColumnDesc adds PRIMARY KEY AUTOINCREMENT for autoincrement columns, which
                // SQLite refuses in ADD COLUMN; such errors are logged and false is returned.
                new SQLiteCommand("ALTER TABLE " + ParseName(table) + " ADD COLUMN " + ColumnDesc(cl), db).ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("DB.AddColumn: Add column error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Convierte un valor Object a string.
        /// </summary>
        /// <param name="obj">Objeto a convertir</param>
        /// <param name="defaultValue">En caso de no poder converit se retorna este valor</param>
        /// <returns>Retorna la cadena convertida</returns>
        private static string ConvertToString(object obj, string defaultValue)
        {
            try
            {
                // Quotes are doubled so the text fits inside a '...' literal, e.g. O'Brien becomes
                // O''Brien. A null obj throws and yields defaultValue, while DBNull gives "".
                return obj.ToString().Replace("'","''");
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }


        /// <summary>
        /// Formatea un valor <see cref="DateTime"/> en el formato correcto de SQLite
        /// </summary>
        /// <param name="dt">Valor</param>
        /// <returns>Retorna el texto con el formato correcto de SQLite</returns>
        public static string FormatDateTime(DateTime dt)
        {
            // The result includes the surrounding quotes, ready to be spliced into SQL.
            return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
        }

        /// <summary>
        /// Formatea un valor <see cref="DateTime"/> en el formato correcto de SQLite
        /// </summary>
        /// <param name="dt">Valor</param>
        /// <returns>Retorna el texto con el formato correcto de SQLite</returns>
        public static string FormatDate(DateTime dt)
        {
            // The time part is always midnight.
            return "'" + dt.ToString("yyyy-MM-dd") + " 00:00:00'";
        }

        /// <summary>
        /// Formatea un valor <see cref="DateTime"/> en el formato correcto de SQLite (incluye mileseconds)
        /// </summary>
        /// <param name="dt">Valor</param>
        /// <returns>Retorna el texto con el formato correcto de SQLite</returns>
        public static string FormatDateTimeMiliseconds(DateTime dt)
        {

            // Three digits of milliseconds.
            return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
        }

        /// <summary>
        /// Convierte un valor Object a DateTime.
        /// </summary>
        /// <param name="obj">Objeto a convertir</param>
        /// <param name="defaultValue">En caso de no poder converit se retorna este valor</param>
        /// <returns>Retorna el valor convertido</returns>
        private static string ConvertToDateTime(object obj, string defaultValue)
        {
            try
            {
                // Parsing follows the current culture; null, DBNull or unparsable text yields
                // defaultValue as given.
                DateTime dt = DateTime.Parse(obj.ToString());
                return FormatDateTime(dt);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Convierte un valor Object a DateTime (con mileseconds).
        /// </summary>
        /// <param name="obj">Objeto a convertir</param>
        /// <param name="defaultValue">En caso de no poder converit se retorna este valor</param>
        /// <returns>Retorna el valor convertido</returns>
        private static string ConvertToDateTimeMilliseconds(object obj, string defaultValue)
        {
            try
            {
                if (obj.GetType() != typeof(DateTime))
                {
                    // Text must match "yyyy/MM/dd HH:mm:ss.fff" exactly; DateTime values skip
                    // parsing.
                    DateTime dt = DateTime.ParseExact(obj.ToString(), "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    return FormatDateTimeMiliseconds(dt);
                }
                else
                {
                    return FormatDateTimeMiliseconds((DateTime)obj);
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Convierte un valor object a double
        /// </summary>
        /// <param name="obj">Objeto a convertir</param>
        /// <param name="defaultValue">En caso de no poder converit se retorna este valor por defecto</param>
        /// <returns>Retorna el valor double</returns>
        private static double ConvertToDouble(object obj, string defaultValue)
        {
            try
            {
                // A null obj gives 0, while DBNull or unconvertible values fall back to the
                // default.
                return Convert.ToDouble(obj);
            }
            catch (Exception)
            {
            }
            Double dDefault;
            // An empty or unparsable default gives 0.
            Double.TryParse(defaultValue, out dDefault);

            return dDefault;
        }

        /// <summary>
        /// Convierte un valor object a integer
        /// </summary>
        /// <param name="obj">Objeto a convertir</param>
        /// <param name="defaultValue">En caso de no poder converit se retorna este valor por defecto</param>
        /// <returns>Retorna el valor int</returns>
        private static int ConvertToInteger(object obj, string defaultValue)
        {
            try
            {
                // Null gives 0; DBNull, overflow or unconvertible values fall back to the default.
                // Fractions round to even, e.g. 2.5 gives 2.
                return Convert.ToInt32(obj);
            }
            catch (Exception) 
            {
            }
            Int32 nDefault;
            // An empty or unparsable default gives 0.
            Int32.TryParse(defaultValue,out nDefault);

            return nDefault;
        }

        /// <summary>
        /// Copia los valores de una tabla a otra tabla.
        /// </summary>
        /// <param name="db">Base d edatos</param>
        /// <param name="tableOrg">Tabla origen</param>
        /// <param name="tableDest">Tabla destino</param>
        /// <returns>Retorna true si lo ha hecho correctamente</returns>
        private static bool CopyValuesFromTable(SQLiteConnection db, TableProperties tableOrg, TableProperties tableDest)
        {
            // With no destination columns there is no INSERT to build.
            if (tableDest.Columns.Count == 0)
            {
                return false;
            }

            Trace.TraceInformation("TableManagement.CopyValuesFromTable: Copy values from table '" + tableOrg.Name +"' to table '" + tableDest.Name + ".");
            Stopwatch timer = Stopwatch.StartNew();

            // All source rows are loaded into memory before any insert.
            string sql = "SELECT * FROM " + tableOrg.Name;
            DataTable dt = new DataTable();
            SQLiteCommand cmd = new SQLiteCommand(sql, db);
            SQLiteDataAdapter adap = new SQLiteDataAdapter();
            adap.SelectCommand = cmd;
            adap.Fill(dt);
            // All inserts share one transaction and are committed only after the last row.
            SQLiteTransaction transaction = db.BeginTransaction();

            // Builds e.g. "INSERT INTO Orders(Id,Name) VALUES({0})", with {0} filled per row.
            sql = "INSERT INTO " + tableDest.Name + "(";

            bool isFirst = true;
            // Create column names.

            for (int i = 0; i < tableDest.Columns.Count; i++)
            {
                ColumnProperties c = tableDest.Columns[i];
                if (!isFirst)
                {
                    sql += ",";
                }
                sql += ParseName(c.Name);
                isFirst = false;
            }

            sql += ") VALUES({0})";

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    string strsqlVals = string.Empty;
                    isFirst = true;
                    for (int i = 0; i < tableDest.Columns.Count; i++)
                    {
                        ColumnProperties c = tableDest.Columns[i];
                        string columnName = c.Name;
                        if (!isFirst)
                        {
                            strsqlVals += ",";
                        }

                        // A column absent from the source takes the destination default text.
                        object val = c.Default;

                        // DataColumnCollection.Contains ignores case, so a source column "id"
                        // feeds a destination "Id".
                        if (dt.Columns.Contains(columnName))
                        {
                            val = dr[columnName];
                        }


                        if (c.Type == DataType.DateTime)
                        {
                            // Sin valor por defecto, una fecha vacía se guarda NULL.
                            string sDefault = c.Default.Length > 0 ? c.Default : "NULL";
                            // The converters return a quoted literal, or the default text as is
                            // when conversion fails, e.g. NULL.
                            strsqlVals += c.UseMilleseconds ? ConvertToDateTimeMilliseconds(val, sDefault) : ConvertToDateTime(val, sDefault);
                        }
                        else if (c.Type == DataType.Double)
                        {
                            // The invariant culture keeps a decimal point, e.g. 3.5 rather than
                            // 3,5.
                            strsqlVals += ConvertToDouble(val,c.Default).ToString(CultureInfo.InvariantCulture);
                        }
                        else if (c.Type == DataType.Integer)
                        {
                            strsqlVals += ConvertToInteger(val, c.Default).ToString();
                        }
                        else
                        {
                            // Text values are always quoted; the default is used only when
                            // ToString throws.
                            strsqlVals = strsqlVals + "'" + ConvertToString(val, c.Default) + "'";
                        }

                        isFirst = false;
                    }
                    // Values are spliced into the SQL text, which is why strings are quote-escaped
                    // and dates come back quoted.
                    cmd = new SQLiteCommand(string.Format(sql, strsqlVals), db);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Trace.TraceError("TableManagement.CopyValuesFromTable: " + e.Message);
                    // One failing row abandons the copy; disposing the transaction rolls back the
                    // rows inserted so far.
                    transaction.Dispose();
                    return false;
                }
            }
            transaction.Commit();
            transaction.Dispose();
            transaction = null;
            timer.Stop();
            Trace.TraceInformation("TableManagement.CopyValuesFromTable: Copy values from table '" + tableOrg.Name + "' to table '" + tableDest.Name + "' in " + timer.ElapsedMilliseconds.ToString() + " ms.");     

            return true;
        }

        /// <summary>
        /// Retorna la definición de una columna.
        /// </summary>
        /// <param name="cl">Definición de la columna <see cref="ColumnProperties"/></param>
        /// <returns>Retorna la cadena que representa la definición de la columna.</returns>
        private static string ColumnDesc(ColumnProperties cl)
        {
            string ret = ParseName(cl.Name) + " " + DataTypes.GetDataTypeString(cl.Type);

            if (cl.AutoIncrement)
            {
                // The autoincrement column carries the primary key inline; CreateTable then leaves
                // out the table-level PRIMARY KEY clause.
                ret += " PRIMARY KEY AUTOINCREMENT NOT NULL";
            }

            if (cl.Default.Length > 0)
            {
                if (cl.Type == DataType.Varchar)
                {
                    // Only Varchar defaults are quoted here; other defaults are written as given
                    // and must already be valid SQL.
                    ret = ret + " DEFAULT '" + cl.Default + "'";
                }
                else
                {
                    ret = ret + " DEFAULT " + cl.Default;
                }
            }
            return ret;
        }

        /// <summary>
        /// Porcess the tables for the data/Texts
        /// </summary>
        /// <param name="db">Database</param>
        /// <param name="mytable">Table definition</param>
        /// <returns>Returns true if all gone right</returns>
        public static bool CreateTable(SQLiteConnection db, TableProperties mytable)
        {
            return CreateTable(db, mytable, true);
        }

        /// <summary>
        /// Porcess the tables for the data/Texts
        /// </summary>
        /// <param name="db">Database</param>
        /// <param name="mytable">Table definition</param>
        /// <param name="createIndexs">If is true then all indexes are created.</param>
        /// <returns>Returns true if all gone right</returns>
        public static bool CreateTable(SQLiteConnection db, TableProperties mytable, bool createIndexs)
        {
            try
            {
                // An empty name or no columns runs nothing and returns false.
                if (mytable.Name.Length == 0)
                {
                    return false;
                }

                if (mytable.Columns.Count == 0)
                {
                    return false;
                }

                bool autoInc = false;
                List<string> keysIndexes = new List<string>();

                string createTable = "CREATE TABLE " + ParseName(mytable.Name) +" (";
                for (int i = 0; i < mytable.Columns.Count; i++)
                {
                    ColumnProperties c = mytable.Columns[i];
                    createTable += ColumnDesc(c);
                    if (i < mytable.Columns.Count - 1)
                    {
                        createTable += ", ";
                    }
                    

                    if (c.AutoIncrement)
                    {
                        autoInc = true;
                    }

                    if (c.Indexed)
                    {
                        keysIndexes.Add(c.Name);
                    }
                }

                // With an autoincrement column the key is already declared inline, and a table may
                // have only one primary key.
                if (!autoInc)
                {
                    bool keysCreated = false;
                    // The clause follows the last column definition, giving e.g. "(A …, B …
                    // ,PRIMARY KEY (A, B));".
                    string keys = " ,PRIMARY KEY (";

                    for (int i = 0; i < mytable.Columns.Count; i++)
                    {
                        ColumnProperties c = mytable.Columns[i];
                        if (c.Key)
                        {
                            if (keysCreated)
                            {
                                keys += ", ";
                            }
                            keys += ParseName(c.Name);
                            keysCreated = true;
                        }
                    }
                    keys += ")";
                    // With no key columns the clause is left out entirely.
                    if (keysCreated)
                    {
                        createTable += keys;
                    }
                }
                createTable += ");";

                if (createIndexs)
                {
                    foreach (string key in keysIndexes)
                    {
                        // Each index is named table_column plus "x", e.g. "Orders_Datex", and is
                        // appended to the same command text, so one ExecuteNonQuery runs every
                        // statement.
                        createTable += "CREATE INDEX [" + mytable.Name + "_" + key + "x] ON [" + mytable.Name + "]([" + key + "]);";
                    }
                }
                SQLiteCommand cmd = new SQLiteCommand(createTable, db);
                cmd.ExecuteNonQuery();

                Trace.TraceInformation("TableManagement.CreateTable: Table '" + mytable.Name + "' created.");      
                
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("DB.CreateTable: Can't create table " + mytable.Name +": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Parse the names for Master databas
        /// </summary>
        /// <param name="name">Name to parse</param>
        /// <returns>The name parsed</returns>
        private static string ParseName(string name)
        {
            // Only names in _sqlLiteReservedWords get brackets, compared ignoring case, e.g.
            // "values" becomes "[values]"; all others pass unchanged.
            foreach (string sqlWord in _sqlLiteReservedWords)
            {
                if (string.Compare(sqlWord,name,true) == 0)
                {
                    return "[" + name + "]";
                }
            }

            return name;
        }

        /// <summary>
        /// Obtiene el número de tablas de la base de datos.
        /// </summary>
        /// <returns>Retorna el número de tablas</returns>
        public static int GetNumberTables(SQLiteConnection db)
        {
            return db.GetSchema("Tables").Rows.Count;
        }

        /// <summary>
        /// Elimina una tabla de una base de datos.
        /// </summary>
        /// <param name="sTable">Tabla</param>
        /// <param name="db">Base de datos</param>
        /// <returns>Retorna si el proceso ha ido bien o no.</returns>
        internal static bool RemoveTable(string sTable, SQLiteConnection db)
        {
            try
            {
                // Without IF EXISTS a missing table is an error, which is logged and returned as
                // false.
                new SQLiteCommand("DROP TABLE " + ParseName(sTable), db).ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("DB.RemoveTable: Remove Table " + sTable + "  error: " + e.Message);
                return false;
            }
        }
    }
}
