/*
 * Gives the signature a module uses to add its services to the dependency-injection container,
 * with a ModuleContext.
 */
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

public delegate void ModuleRegistration(IServiceCollection services, ModuleContext context);
