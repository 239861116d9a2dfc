// Stand-in for the CRM server: the plug-in execution context that the host fills in, the factory
// that hands out the in-memory organization service, and the service provider given to Execute.
using System;
using Microsoft.Xrm.Sdk;

namespace Stubs
{
    public class PluginExecutionContext : IPluginExecutionContext
    {
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
    }

    public class OrganizationServiceFactory : IOrganizationServiceFactory
    {
        readonly IOrganizationService service;

        public OrganizationServiceFactory(IOrganizationService service) { this.service = service; }

        /// <summary>
        /// The userId is ignored and the one shared service is always returned. The real factory
        /// gives a service that runs as that user, or as the system for null.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId) { return service; }
    }

    public class ServiceProvider : IServiceProvider
    {
        readonly IPluginExecutionContext context;
        readonly IOrganizationServiceFactory factory;

        public ServiceProvider(IPluginExecutionContext context, IOrganizationService service)
        {
            this.context = context;
            factory = new OrganizationServiceFactory(service);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return context;
            if (serviceType == typeof(IOrganizationServiceFactory))
                return factory;
            // Any other type, such as the tracing service the real host supplies, gives null here.
            return null;
        }
    }
}
