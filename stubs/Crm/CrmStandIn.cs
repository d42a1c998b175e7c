// Stand-in for the CRM server that loads the plug-ins, which can't be had here: FakeXrmEasy's
// in-memory organization (create, retrieve, update, QueryExpression and FetchXML queries, and
// SendEmailRequest, with RetrieveAllEntitiesRequest added beside it), used under its RPL-1.5
// licence. No key exists or is made for it.
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using Microsoft.Xrm.Sdk.Messages;

public static class CrmStandIn
{
    public static IXrmFakedContext New()
    {
        return MiddlewareBuilder.New()
            .AddCrud()
            .AddFakeMessageExecutors(typeof(FakeXrmEasy.FakeMessageExecutors.SendEmailRequestExecutor).Assembly)
            .AddFakeMessageExecutor<RetrieveAllEntitiesRequest>(new RetrieveAllEntitiesExecutor())
            .UseMessages()
            .UseCrud()
            .SetLicense(FakeXrmEasyLicense.RPL_1_5)
            .Build();
    }
}
