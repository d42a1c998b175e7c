namespace OtherOpertaions
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;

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
                                var getRecordId = parts[1].ToLower();

                                if (getRecordId != null && getRecordId != "")
                                {
                                    var updateAlert = service.Retrieve("zendaria_alert", recordId, new ColumnSet("zendaria_notificationtype", "zendaria_entitylogicalname", "zendaria_recordname"));

                                    if (updateAlert.Attributes.Contains("zendaria_entitylogicalname"))
                                    {
                                        var entityLogicalName = updateAlert.Attributes["zendaria_entitylogicalname"].ToString();
                                        Dictionary<string, string> schemaList = new Dictionary<string, string>();

                                        RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest();
                                        RetrieveAllEntitiesResponse response = new RetrieveAllEntitiesResponse();

                                        request.EntityFilters = EntityFilters.Entity;
                                        response = (RetrieveAllEntitiesResponse)service.Execute(request);
                                        EntityMetadata[] entities = response.EntityMetadata;

                                        foreach (EntityMetadata entityName in entities)
                                        {
                                            Console.WriteLine(entityName.LogicalName);

                                            if (entityName.LogicalName == entityLogicalName)
                                            {
                                                string primaryIdAttributeName = entityName.PrimaryIdAttribute;
                                                string primaryNameAttributeName = entityName.PrimaryNameAttribute;

                                                Entity relatedEntities = service.Retrieve(entityName.LogicalName, new Guid(getRecordId), new ColumnSet(primaryIdAttributeName, primaryNameAttributeName));

                                                if (relatedEntities.Attributes.Contains(primaryNameAttributeName))
                                                {
                                                    OptionSetValueCollection alertTypes = new OptionSetValueCollection();
                                                    alertTypes.Add(new OptionSetValue(863230000));
                                                    alertTypes.Add(new OptionSetValue(863230002));

                                                    updateAlert["zendaria_notificationtype"] = alertTypes;
                                                    updateAlert["zendaria_isalertreaded"] = false;
                                                    updateAlert["zendaria_recordname"] = relatedEntities.Attributes[primaryNameAttributeName];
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
}
