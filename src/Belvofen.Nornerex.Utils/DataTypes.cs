using System;

namespace Belvofen.Nornerex.Utils
{
    /// <summary>
    /// Tipos de datos para el manejo de columnas dentro de las tablas.
    /// </summary>
    public class DataTypes
    {
        /// <summary>
        /// Structura que asocia un tipo de datos en el valor que se asepta en el <see cref="DataType"/>.
        /// </summary>
        struct MapDataTypes
        {
            /// <summary>
            /// Tipo de datos enumerado <see cref="DataType"/>
            /// </summary>
            public DataType Type;

            /// <summary>
            /// Nombre del tipo de datos tal como lo entiende el SQLite 
            /// </summary>
            public string Name;

            /// <summary>
            /// Constructor de la estructura.
            /// </summary>
            /// <param name="type">Valor <see cref="DataType"/></param>
            /// <param name="name">Cadena que representa el <see cref="DataType"/></param>
            public MapDataTypes(DataType type, string name)
            {
                Type = type;
                Name = name;
            }
        }

        /// <summary>
        /// Mapeo entre <see cref="DataType"/> y el tipo SQLite
        /// </summary>
        static MapDataTypes[] _dataType = new MapDataTypes[]
        {
            new MapDataTypes(DataType.Varchar,"VARCHAR"),
            new MapDataTypes(DataType.DateTime,"DATETIME"),
            new MapDataTypes(DataType.Integer,"INTEGER"),
            new MapDataTypes(DataType.Double,"DOUBLE")
        };

        /// <summary>
        /// Genera el tipo de datos para cada columna tal como lo entinde SQLite
        /// </summary>
        /// <param name="type"><see cref="DataType"/> Tipo</param>
        /// <returns>Retorna el stipo de datos tal como lo entiende el SQL</returns>
        public static string GetDataTypeString(DataType type)
        {
            // Linear scan over the mapping entries; if a type appeared twice, the first entry
            // would win.
            foreach (MapDataTypes dt in _dataType)
            {
                if (dt.Type == type)
                {
                    return dt.Name;
                }
            }
            // A DataType with no entry in _dataType gives an empty string instead of an exception,
            // so a new enum value needs a line in the array above to get a SQLite name.
            return "";
        }
    }
}
