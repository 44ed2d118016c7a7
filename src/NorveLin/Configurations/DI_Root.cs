/*
 * Registers the application's services in the dependency-injection container through a single
 * extension method, AddServices. The host calls it with its configuration, and it returns the same
 * collection so further calls can chain. Most services are scoped, so each request scope gets its
 * own instance. SeedDataService and RefitJwtHandler are transient. The permissions cache is a
 * singleton kept for the whole application lifetime.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Refit;
using System;
using System.Net.Http;
using PELVAVIOLeaveManagementDB;
using NorveLin.External;
using NorveLin.External.Services;
using NorveLin.Interfaces;
using NorveLin.Interfaces.Common.Reports;
using NorveLin.Interfaces.Common.Roles;
using NorveLin.Services;
using NorveLin.Services.Common.Reports;
using NorveLin.Services.Common.Roles;
using DevExpress.XtraReports.Services;
using DevExpress.XtraReports.Web.Extensions;

namespace NorveLin.Configurations
{
    public static class DI_Root
    {

        public static IServiceCollection AddServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddTransient<SeedDataService>();

            services.AddScoped<ITimeOffConfigurationService, TimeOffConfigurationService>();
            services.AddScoped<ITimeOffService, TimeOffService>();

            // The client's base address is read from the TicketingApi:BaseUrl configuration key,
            // and new Uri throws when that key is absent. Every outgoing call passes through
            // RefitJwtHandler, which must itself be registered in the container, as the next
            // statement does. Its position relative to this call does not matter, because the
            // handler is resolved only when a client is built.
            services.AddRefitClient<ITicketingApi>()
                .ConfigureHttpClient(c => c.BaseAddress = new Uri(configuration["TicketingApi:BaseUrl"]))
                .AddHttpMessageHandler<RefitJwtHandler>();
            services.AddTransient<RefitJwtHandler>();

            services.AddScoped<ISubstitutionsService, SubstitutionsService>();
            services.AddScoped<IConfigHolidayService, ConfigHolidayService>();
            services.AddScoped<IEmployeeService, EmployeeService>();
            services.AddScoped<IFileManagerLeaveManagement, FileManagerLeaveManagement>();
            services.AddScoped<ISickLeaveService, SickLeaveService>();
            services.AddScoped<IContagiousDiseasesService, ContagiousDiseasesService>();

            // A singleton outlives every request scope, so this cache must not depend on any of
            // the scoped services registered here.
            services.AddSingleton<IPermissionsCacheService, PermissionsCacheService>();
            services.AddScoped<IRolesService, RolesService>();

            // Report layouts, as the report designer's host asks for them.
            services.AddScoped<IDTOService, DTOService>();
            // This is registered under the DevExpress base type ReportStorageWebExtension, so
            // reporting components that resolve that type receive DocumentReportStorage.
            services.AddScoped<ReportStorageWebExtension, DocumentReportStorage>();
            services.AddScoped<IReportProviderAsync, DocumentReportProviderAsync>();

            return services;
        }
    }
}
