using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace SharpPortal
{
    public class Startup
    {
        private readonly IWebHostEnvironment environment;

        public Startup(IWebHostEnvironment environment)
        {
            this.environment = environment;
            Configuration = new ConfigurationBuilder()
                .SetBasePath(environment.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.Configure<AppSettings>(Configuration.GetSection(nameof(AppSettings)));
        }

        public void Configure(IApplicationBuilder app)
        {
            var contentRoot = new PhysicalFileProvider(environment.ContentRootPath);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = contentRoot });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = contentRoot });
        }
    }
}
