using PrimitivaGetService.Models;
using DynamicODataToSQL;
using DynamicODataToSQL.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlKata.Compilers;

namespace PrimitivaGetService
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // These are scoped, so each request gets its own model builder and converter.
            services.AddScoped<IEdmModelBuilder, EdmModelBuilder>();
            // Registered under the base SqlKata Compiler type, so anything asking for a Compiler
            // gets MySQL syntax, matching the MySqlConnection the controllers open.
            services.AddSingleton<Compiler>(new MySqlCompiler());
            services.AddScoped<IODataToSqlConverter, ODataToSqlConverter>();
            services.AddControllers();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseHttpsRedirection();
            // Authorization must sit between routing and endpoints so that it can see the matched
            // endpoint.
            app.UseRouting();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
