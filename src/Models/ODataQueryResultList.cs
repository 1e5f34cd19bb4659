/*
 * JSON envelope for query results. Count is the number of pages, not rows; Page is the requested
 * page; and Value holds the rows.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace PrimitivaGetService.Models
{
    public class ODataQueryResultList
    {
        [Description("Cantidad de paginas")]
        public int Count { get; set; }

        [Description("Numero de Pagina")]
        public int Page { get; set; }

        [Description("Registros en la devolucion actual")]
        public IEnumerable<object> Value { get; set; }
    }
}
