/*
 * Serves paged OData-style queries over the table named in the route. The query options go to the
 * injected IODataToSqlConverter, which returns SQL text (Item1) and its parameters (Item2). From
 * that text the controller builds a COUNT query by string editing, runs it to get the page count,
 * and then runs the main query on the same connection. The main query asks for pagesize+1 rows,
 * but only pagesize rows are returned. Any exception becomes an ErrorResult, and both outcomes are
 * sent as JSON.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Dapper;
using DynamicODataToSQL;
using DynamicODataToSQL.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrimitivaGetService.Models;
using System.Collections.Generic;

namespace PrimitivaGetService.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class TablesController : ControllerBase
    {
        private readonly ILogger<TablesController> _logger;
        private readonly IODataToSqlConverter _oDataToSqlConverter;
        private readonly string _connectionString;

        public TablesController(ILogger<TablesController> logger, IODataToSqlConverter oDataToSqlConverter, IConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _oDataToSqlConverter = oDataToSqlConverter ?? throw new ArgumentNullException(nameof(oDataToSqlConverter));
            // Connection string from ConnectionStrings:Database, used by a new connection per
            // request.
            _connectionString = configuration.GetConnectionString("Database");
        }

        [HttpGet("{tableName}", Name = "QueryRecords")]
        public async Task<IActionResult> QueryAsync(
            string tableName,
            [FromQuery] string apply,
            [FromQuery] string select,
            [FromQuery] string filter,
            [FromQuery] string orderby,
            [FromQuery] int pagesize = 10000,
            [FromQuery] int page = 1
        )
        {
            // Pages are 1-based: page 3 with pagesize 10 skips 20 rows and returns rows 21 to 30.
            var skip = (page-1) * pagesize;
            var top = pagesize; 

            var query = _oDataToSqlConverter.ConvertToSQL(tableName, new Dictionary<string, string> {
                {"apply", apply },
                {"select", select},
                {"filter", filter },
                {"orderby", orderby},
                {"top", (top+1).ToString()},
                {"skip", skip.ToString() },
            });
            IEnumerable<Object> records = null;
            object result = null;
            var pageCount = 0;
            
            try
            {
                using (var conn = new MySqlConnection(_connectionString))
                {
                    var countQuery = query.Item1;
                    // Everything from the first " FROM " on is kept, so any select list or
                    // aggregation before it is dropped from the count.
                    var fromPos = countQuery.IndexOf(" FROM ");

                    // For example, "SELECT a FROM t WHERE x = @p0 ORDER BY a LIMIT ..." becomes
                    // "SELECT COUNT(*) as records FROM (SELECT 1 FROM t WHERE x = @p0 ORDER BY a
                    // LIMIT ...".
                    countQuery = "SELECT COUNT(*) as records FROM (SELECT 1" + countQuery.Substring(fromPos);
                    
                    var sortQueryPos = countQuery.IndexOf(" ORDER BY"); 
                    var limitPos = countQuery.IndexOf(" LIMIT");
                    // The SQL is cut at ORDER BY when that clause comes before LIMIT, and at LIMIT
                    // otherwise. This way the inner query spans all matching rows, not one page.
                    // The example then becomes "...(SELECT 1 FROM t WHERE x = @p0) AS counted".
                    if (sortQueryPos != -1 && sortQueryPos < limitPos)
                    {
                        countQuery = countQuery.Substring(0,sortQueryPos); 
                    }
                    else
                    {
                        countQuery = countQuery.Substring(0,limitPos); 
                    }
                    countQuery += ") AS counted";

                    // The count query reuses the main query's parameters, so filter values bind
                    // identically.
                    var recordCounts = await conn.QueryAsync(countQuery, query.Item2).ConfigureAwait(false);

                    var theRecord = recordCounts.First();

                    // Count holds pages, not rows: 25 matching rows with pagesize 10 gives 25/10 =
                    // 2.5, which rounds up to 3. The conversion to double avoids integer division
                    // on the dynamic COUNT value.
                    pageCount = (int)Math.Ceiling(Convert.ToDouble(theRecord.records) / pagesize);

                    records = await conn.QueryAsync(query.Item1, query.Item2).ConfigureAwait(false);
                }

                if (records != null)
                {
                    result = new ODataQueryResultList
                    {
                        Page = page,
                        Count = pageCount,
                        Value = records.Take(top),
                    };
                }
            }
            catch (Exception e)
            {
                result = new ErrorResult
                {
                    ErrorMessage = e.Message,
                    ErrorCode = "GET " + tableName
                };
            }

            return new JsonResult(result);
        }
    }
}
