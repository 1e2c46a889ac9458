/*
 * Builds and runs the web host: it registers controllers, Swagger, a CORS policy, the service and
 * repository types, and storage options bound from the Storage section, then sets up the request
 * pipeline.
 */
using ValteTra.StatusAPI.Middleware;
using ValteTra.StatusAPI.Repository;
using ValteTra.StatusAPI.Services;
using static ValteTra.StatusAPI.StatusApi;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Add services to the container.

        builder.Services.AddControllers();

        // Learn more about configuring Swagger/OpenAPI at https://aka.ms/aspnetcore/swashbuckle
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        // The policy named "*" allows any origin, header and method; UseCors below applies it by
        // that name.
        builder.Services.AddCors(options => options.AddPolicy("*", builder => builder.WithOrigins("*").AllowAnyHeader().AllowAnyMethod()));
        // Scoped, so one instance is created per HTTP request.
        builder.Services.AddScoped<IValteTraService, ValteTraService>();
        builder.Services.AddScoped<IRepositoryService, RepositoryService>();
        builder.Services.Configure<StorageOptions>(builder.Configuration.GetSection("Storage"));
        var app = builder.Build();
        // Configure the HTTP request pipeline.
        app.UseSwagger();
        app.UseSwaggerUI();

        // Added before CORS and controllers, so it wraps their handling of each request.
        app.UseMiddleware<GlobalExceptionHandler>();

        app.UseCors("*");

        app.MapControllers();

        app.Run();
    }

}
