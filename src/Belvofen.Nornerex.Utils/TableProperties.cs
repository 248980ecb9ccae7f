using System;
using System.Collections.Generic;

namespace Belvofen.Nornerex.Utils
{
    /// <summary>
    /// Defines a table column in a table.
    /// </summary>
    public class ColumnProperties
    {
        /// <summary>
        /// Column name.
        /// </summary>
        public string Name = "";

        /// <summary>
        /// Column type.
        /// </summary>
        public DataType Type;

        /// <summary>
        /// Auto increment flag. If is true then è column is a counter (type=Integer)
        /// </summary>
        public bool AutoIncrement;

        /// <summary>
        /// key flag. If is true then this column is a primary key
        /// </summary>
        public bool Key;

        /// <summary>
        /// Default value (can be empty)
        /// </summary>
        public string Default = "";

        /// <summary>
        /// Is a column for DateTime with mileseconds resolution.
        /// </summary>
        public bool UseMilleseconds;

        /// <summary>
        /// Indica si se crea un índice para la columna.
        /// </summary>
        public bool Indexed;

        /// <summary>
        /// Creates a column class 
        /// </summary>
        /// <param name="name">Colum name</param>
        public ColumnProperties(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Toma la column como contador con incremento automático. 
        /// </summary>
        public void KeyAutoIncreement()
        {
            // A counter key is always an Integer primary key with no default. The earlier type and
            // default are overwritten, while Indexed and UseMilleseconds keep their values.
            Type = DataType.Integer;
            AutoIncrement = true;
            Key = true;
            Default = "";

        }

        /// <summary>
        /// Configura la columna como texto tipo VARCHAR con un valor por defecto.
        /// </summary>
        /// <param name="defaultValue">Value por defecto.</param>
        public void VarcharColumn(string defaultValue)
        {
            Type = DataType.Varchar;
            // The default text is stored as given, with no quoting or escaping.
            Default = defaultValue;
        }

        /// <summary>
        /// Configura la columna como texto tipo Integer con un valor por defecto.
        /// </summary>
        /// <param name="defaultValue">Value por defecto.</param>
        internal void IntegerColumn(Int32 defaultValue)
        {
            Type = DataType.Integer;
            Default = defaultValue.ToString();
        }

        /// <summary>
        /// Configura la columna como texto tipo Double con un valor por defecto.
        /// </summary>
        /// <param name="defaultValue">Value por defecto.</param>
        internal void DoubleColumn(Double defaultValue)
        {
            Type = DataType.Double;
            // ToString uses the current culture, so 1.5 may be stored as "1,5" where the decimal
            // separator is a comma.
            Default = defaultValue.ToString();
        }

        /// <summary>
        /// Comprueba si una columna tiene los mismo parámero que una determinada. No compara el valor por defecto.
        /// </summary>
        /// <param name="row">Definición de columna con la que hay que comparar.</param>
        /// <returns>Retorna true si las columnas son iguales.</returns>
        internal bool IsEqual(ColumnProperties row)
        {
            // Default, UseMilleseconds and Indexed are not compared. A null row throws
            // NullReferenceException here.
            if (Key != row.Key)
            {
                return false;
            }

            // Names are compared ignoring case, so "Id" matches "ID".
            if (string.Compare(Name, row.Name, true) != 0)
            {
                return false;
            }

            if (Type != row.Type)
            {
                return false;
            }

            if (AutoIncrement != row.AutoIncrement)
            {
                return false;
            }

            return true;
        }

    }

    /// <summary>
    /// This struct is used to define a table
    /// </summary>
    public struct TableProperties
    {
        /// <summary>
        /// Table name
        /// </summary>
        public string Name;

        /// <summary>
        /// Array of <see cref="ColumnProperties"/> class with columns definition
        /// </summary>
        public List<ColumnProperties> Columns;

        /// <summary>
        /// Add a table
        /// </summary>
        /// <param name="name">Table name</param>
        /// <param name="columns">Table column definition</param>
        public TableProperties(string name, List<ColumnProperties> columns)
        {
            Name = name;
            // The list is kept by reference, so copies of this struct share it, and later changes
            // to the caller's list show up here.
            Columns = columns;
        }

    }

}
