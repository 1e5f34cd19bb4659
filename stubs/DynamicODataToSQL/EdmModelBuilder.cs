// Stands in for the DynamicODataToSQL package, which no registry here serves.
using DynamicODataToSQL.Interfaces;
using Microsoft.OData.Edm;

namespace DynamicODataToSQL
{
    public class EdmModelBuilder : IEdmModelBuilder
    {
        private const string Namespace = "DynamicODataToSQL";

        // The columns are not known ahead, so the table's type is open.
        public IEdmModel BuildTableModel(string tableName)
        {
            var model = new EdmModel();
            var entityType = new EdmEntityType(Namespace, tableName, null, false, true);
            model.AddElement(entityType);
            var container = new EdmEntityContainer(Namespace, "Container");
            container.AddEntitySet(tableName, entityType);
            model.AddElement(container);
            return model;
        }
    }
}
