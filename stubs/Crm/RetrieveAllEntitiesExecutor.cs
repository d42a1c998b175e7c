// Part of the CRM stand-in (stubs/Crm): FakeXrmEasy serves no RetrieveAllEntitiesRequest, so this
// executor answers it, as the CRM server does, with the organization's entity metadata.
using System;
using System.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

public class RetrieveAllEntitiesExecutor : IFakeMessageExecutor
{
    public bool CanExecute(OrganizationRequest request)
    {
        return request is RetrieveAllEntitiesRequest;
    }

    public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
    {
        return new RetrieveAllEntitiesResponse { Results = { { "EntityMetadata", ctx.CreateMetadataQuery().ToArray() } } };
    }

    public Type GetResponsibleRequestType()
    {
        return typeof(RetrieveAllEntitiesRequest);
    }
}
