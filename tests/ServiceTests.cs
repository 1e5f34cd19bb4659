/*
 * Runs the web app in process through WebApplicationFactory against the MySQL database named by
 * the "Database" connection string, calls its /Tables and /Enums endpoints over HTTP and checks
 * the JSON that comes back. xUnit builds a new ServiceTests for each test while the factory is
 * shared, so the constructor rebuilds the same four sorteo rows before every test.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Xunit;

namespace PrimitivaGetService.Tests
{
    public class ServiceTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient _client;

        public ServiceTests(WebApplicationFactory<Program> factory)
        {
            var configuration = factory.Services.GetRequiredService<IConfiguration>();
            using (var conn = new MySqlConnection(configuration.GetConnectionString("Database")))
            {
                // Rows 1 to 3 share numero 7, row 2 has a NULL premio, and estado is an ENUM whose
                // declared order differs from alphabetical order.
                conn.Execute(@"DROP TABLE IF EXISTS sorteo;
                    CREATE TABLE sorteo (id INT PRIMARY KEY, fecha DATE, numero INT, premio DECIMAL(8,2) NULL,
                        estado ENUM('abierto','cerrado','anulado'), nombre VARCHAR(20));
                    INSERT INTO sorteo VALUES (1,'2026-01-02',7,10,'abierto','Ana'), (2,'2026-01-04',7,NULL,'cerrado','Beto'),
                        (3,'2026-01-06',7,5,'anulado','Bea'), (4,'2026-01-08',3,2,'cerrado','Luis');");
            }

            _client = factory.CreateClient();
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, so the error test below only passes if
        /// error answers come with a success status.
        /// </summary>
        private async Task<JsonElement> GetAsync(string url)
        {
            return JsonDocument.Parse(await _client.GetStringAsync(url)).RootElement;
        }

        [Fact]
        public async Task TablesAnswersThePageOfFilteredOrderedSelectedRows()
        {
            // Only ids 1 (2026-01-02) and 3 (2026-01-06) pass the filter; fecha desc orders them 3
            // then 1, so page 2 of size 1 holds id 1, while count still reports both matches.
            var result = await GetAsync("/Tables/sorteo?filter=numero eq 7 and premio ne null&orderby=fecha desc&select=id,fecha&pagesize=1&page=2");

            Assert.Equal(2, result.GetProperty("count").GetInt32());
            Assert.Equal(2, result.GetProperty("page").GetInt32());
            var row = Assert.Single(result.GetProperty("value").EnumerateArray());
            Assert.Equal("{\"id\":1,\"fecha\":\"2026-01-02T00:00:00\"}", row.GetRawText());
        }

        [Fact]
        public async Task EnumsAnswersTheValuesInOrder()
        {
            // A string JsonElement joins as its bare value, and the order asserted is the ENUM's
            // declared order.
            Assert.Equal("abierto,cerrado,anulado", string.Join(",", (await GetAsync("/Enums/sorteo/estado")).GetProperty("value").EnumerateArray()));
        }

        [Fact]
        public async Task ErrorsAnswerErrorResult()
        {
            var unknown = await GetAsync("/Tables/ninguna");
            Assert.Equal("GET ninguna", unknown.GetProperty("errorCode").GetString());
            Assert.Contains("ntrcn.ninguna", unknown.GetProperty("errorMessage").GetString());

            // nombre is a VARCHAR and not an ENUM, so the answer is the "Sin resultados" error
            // instead of a list.
            var notEnum = await GetAsync("/Enums/sorteo/nombre");
            Assert.Equal("Sin resultados", notEnum.GetProperty("errorMessage").GetString());
        }

        [Fact]
        public async Task ApplyGroupsRows()
        {
            // MySQL sorts an ENUM by its declared position, so cerrado comes before anulado and
            // the two-row page holds abierto and cerrado.
            var groups = await GetAsync("/Tables/sorteo?apply=groupby((estado))&orderby=estado&pagesize=2");
            Assert.Equal(2, groups.GetProperty("count").GetInt32());
            Assert.Equal("[{\"estado\":\"abierto\"},{\"estado\":\"cerrado\"}]", groups.GetProperty("value").GetRawText());

            // No row has numero 9, so nothing is left to group and the value is an empty array
            // instead of an error.
            var noGroups = await GetAsync("/Tables/sorteo?apply=filter(numero eq 9)/groupby((estado))");
            Assert.Equal("[]", noGroups.GetProperty("value").GetRawText());
        }
    }
}
