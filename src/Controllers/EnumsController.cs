/*
 * Serves a GET endpoint that returns the permitted values of a MySQL enum column. It reads the
 * column's COLUMN_TYPE from information_schema, strips the quotes and the enum( ) wrapper in SQL,
 * then splits the remaining text on commas into a list. A match is wrapped in a one-page
 * ODataQueryResultList. No match or any exception yields an ErrorResult instead. Both are sent as
 * JSON with the default success status, so callers must inspect the body shape.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrimitivaGetService.Models;
using System.Collections.Generic;

namespace PrimitivaGetService.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class EnumsController : ControllerBase
    {
        private readonly ILogger<EnumsController> _logger;
        private readonly string _connectionString;

        public EnumsController(ILogger<EnumsController> logger, IConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Reads the ConnectionStrings:Database entry once; each request opens its own
            // connection from it.
            _connectionString = configuration.GetConnectionString("Database");
        }

        [HttpGet("{tableName}/{columnName}")]
        public async Task<IActionResult> QueryAsync(string tableName, string columnName)
        {
            // The nested REPLACE calls turn enum('a','b') into enum(a,b), then a,b), then a,b,
            // which the split below turns into ["a","b"].
            var query = @"SELECT
                             REPLACE(REPLACE(REPLACE(COLUMN_TYPE, ""'"", """"), ""enum("", """"), "")"", """") as COLUMN_VALUES
                           FROM
                             information_schema.COLUMNS
                           WHERE
                             TABLE_SCHEMA=""ntrcn"" AND
                             DATA_TYPE=""enum"" AND
                             TABLE_NAME = @tableName AND
                             COLUMN_NAME = @columnName";
            
            object result = null;
        
            try
            {
                IEnumerable<dynamic> records;
                using (var conn = new MySqlConnection(_connectionString))
                {
                    // Dapper binds @tableName and @columnName from the anonymous object's property
                    // names and buffers the rows, so they stay readable after the connection is
                    // disposed.
                    records = await conn.QueryAsync(query, new { tableName, columnName }).ConfigureAwait(false);
                }

                if (records != null && records.Count() > 0)
                {
                    var first = records.First();

                    // Only the first row is used. COLUMN_VALUES is read dynamically and converted
                    // to text before splitting.
                    var recordValues = first.COLUMN_VALUES.ToString().Split(',');
                    
                    // All values fit on one page, so Count and Page are both 1.
                    result = new ODataQueryResultList
                    {
                        Count = 1, Page = 1, Value = recordValues
                    };
                }
                else 
                {
                    result = new ErrorResult
                    {
                        ErrorMessage = "Sin resultados",
                        ErrorCode = "GET " + tableName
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
