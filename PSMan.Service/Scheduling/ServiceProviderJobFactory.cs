using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;

namespace PSMan.Service.Scheduling;

/// <summary>
/// Creates Quartz job instances via the DI container so constructor-injected
/// dependencies (IServiceProvider, ILogger) are resolved correctly.
/// </summary>
public class ServiceProviderJobFactory : IJobFactory
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ServiceProviderJobFactory(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
    {
        var scope = _scopeFactory.CreateScope();
        // The job type must be registered in the container, or GetRequiredService throws.
        return (IJob)scope.ServiceProvider.GetRequiredService(bundle.JobDetail.JobType);
    }

    public void ReturnJob(IJob job) { }
}
