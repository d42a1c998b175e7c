namespace OtherOpertaions
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;
    using System;

    public class CreateOfAlert : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)context.InputParameters["Target"];
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                Guid recordId = entity.Id;

                if (entity.LogicalName != "zendaria_alert")
                    return;

                var result = service.Retrieve("zendaria_alert", recordId, new ColumnSet("zendaria_entity_recordid"));

                if (result.Attributes.Contains("zendaria_entity_recordid"))
                {
                    var createdRecordURL = result.Attributes["zendaria_entity_recordid"].ToString();

                    if (createdRecordURL.Contains("dynamics.com"))
                    {
                        var parts = createdRecordURL.Split('?', '&');
                        var idParameter = Array.Find(parts, part => part.StartsWith("id="));

                        if (idParameter != null)
                        {
                            parts = idParameter.Split('=');
                            var relatedRecordId = parts[1].ToLower();

                            if (relatedRecordId != null && relatedRecordId != "")
                            {
                                var updateAlert = service.Retrieve("zendaria_alert", recordId, new ColumnSet("zendaria_notificationtype", "zendaria_entitylogicalname", "zendaria_recordname"));

                                if (updateAlert.Attributes.Contains("zendaria_entitylogicalname"))
                                {
                                    var entityLogicalName = updateAlert.Attributes["zendaria_entitylogicalname"].ToString();

                                    RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest();

                                    request.EntityFilters = EntityFilters.Entity;
                                    RetrieveAllEntitiesResponse response = (RetrieveAllEntitiesResponse)service.Execute(request);
                                    EntityMetadata[] entities = response.EntityMetadata;

                                    foreach (EntityMetadata entityMetadata in entities)
                                    {
                                        Console.WriteLine(entityMetadata.LogicalName);

                                        if (entityMetadata.LogicalName == entityLogicalName)
                                        {
                                            string primaryIdAttributeName = entityMetadata.PrimaryIdAttribute;
                                            string primaryNameAttributeName = entityMetadata.PrimaryNameAttribute;

                                            Entity relatedRecord = service.Retrieve(entityMetadata.LogicalName, new Guid(relatedRecordId), new ColumnSet(primaryIdAttributeName, primaryNameAttributeName));

                                            if (relatedRecord.Attributes.Contains(primaryNameAttributeName))
                                            {
                                                OptionSetValueCollection alertTypes = new OptionSetValueCollection();
                                                alertTypes.Add(new OptionSetValue(863230000));
                                                alertTypes.Add(new OptionSetValue(863230002));

                                                updateAlert["zendaria_notificationtype"] = alertTypes;
                                                updateAlert["zendaria_isalertreaded"] = false;
                                                updateAlert["zendaria_recordname"] = relatedRecord.Attributes[primaryNameAttributeName];
                                                service.Update(updateAlert);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var updateAlert = service.Retrieve("zendaria_alert", recordId, new ColumnSet("zendaria_notificationtype"));

                        updateAlert["zendaria_isalertreaded"] = false;
                        service.Update(updateAlert);
                    }
                }
            }
        }
    }
}
