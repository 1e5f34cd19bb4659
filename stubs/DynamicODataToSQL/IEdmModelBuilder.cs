// Stands in for the DynamicODataToSQL package, which no registry here serves.
using Microsoft.OData.Edm;

namespace DynamicODataToSQL.Interfaces
{
    public interface IEdmModelBuilder
    {
        IEdmModel BuildTableModel(string tableName);
    }
}
