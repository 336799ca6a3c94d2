/*
 * Starts the web host with controllers and a single folder store backed by PostgreSQL. The store
 * is built from the AppFolderConfig connection string, and both request handlers and the automatic
 * smart-folder thread use it.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALLANIX.WebServer.Services;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
IAppFolderConfigDbContext appFolderContext = new AppFolderConfigDbContext(builder.Configuration.GetConnectionString("AppFolderConfig"));
builder.Services.AddSingleton(appFolderContext);
WebApplication app = builder.Build();
app.MapControllers();
// Started before Run, because Run blocks until the host shuts down.
new AppFolderConfigN.AppManageFolder(appFolderContext).startAutomaticSmartFolderThread();
app.Run();
// the automatic smart-folder thread never ends by itself
Environment.Exit(0);
