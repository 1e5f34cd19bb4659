// Stands in for the DynamicODataToSQL package, which no registry here serves.
using System;
using System.Collections.Generic;

namespace DynamicODataToSQL.Interfaces
{
    public interface IODataToSqlConverter
    {
        Tuple<string, IDictionary<string, object>> ConvertToSQL(string tableName, IDictionary<string, string> odataQuery);
    }
}
