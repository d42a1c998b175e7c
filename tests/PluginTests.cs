using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FakeXrmEasy.Abstractions;
using Microsoft.Xrm.Sdk;
using Xunit;

public class PluginTests
{
    static readonly Guid Rule = new Guid("c0000000-0000-0000-0000-000000000001");
    static readonly Guid Creator = new Guid("5a000000-0000-0000-0000-000000000001");

    /// <summary>Loads a sample organization file of example/ into a new stand-in organization.</summary>
    static IXrmFakedContext Sample(string name, out List<Entity> records)
    {
        string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", name));
        return Program.Load(JsonDocument.Parse(text).RootElement, out records);
    }

    static void RunRule(IXrmFakedContext context, List<Entity> records)
    {
        Program.Run(context, "EmailSent.Criteria_Email", records.Single(r => r.Id == Rule));
    }

    [Fact]
    public void Rule_SendsEachListedUserOneEmailWithALinkPerMatchingRecord()
    {
        IXrmFakedContext context = Sample("criteria.json", out List<Entity> records);
        RunRule(context, records);

        List<Entity> emails = context.CreateQuery("email").ToList();
        Assert.Equal(new[] { "5a000000-0000-0000-0000-000000000002", "5a000000-0000-0000-0000-000000000003", "5a000000-0000-0000-0000-000000000004" },
            emails.Select(e => Party(e, "to").ToString()).OrderBy(id => id));
        foreach (Entity email in emails)
        {
            Assert.Equal(Creator, Party(email, "from"));
            string body = email.GetAttributeValue<string>("description");
            Assert.Contains("main.aspx?etn=account&id=ac000000-0000-0000-0000-000000000001&", body);
            Assert.Contains("main.aspx?etn=account&id=ac000000-0000-0000-0000-000000000003&", body);
            Assert.DoesNotContain("ac000000-0000-0000-0000-000000000002", body);
            Assert.Equal(1, email.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(3, email.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }
    }

    [Fact]
    public void Rule_LogsAnSmsRecordForEachListedUserWithAPhoneNumber()
    {
        IXrmFakedContext context = Sample("criteria.json", out List<Entity> records);
        RunRule(context, records);

        List<Entity> messages = context.CreateQuery("zendaria_smsmessage").ToList();
        Assert.Equal(new[] { "+4790000001", "+4790000003" }, messages.Select(m => m.GetAttributeValue<string>("zendaria_phonenumber")).OrderBy(p => p));
        foreach (Entity message in messages)
        {
            Assert.Equal("Accounts in Oslo", message.GetAttributeValue<string>("zendaria_smsmessagebody"));
            Assert.Equal(1, message.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(863230000, message.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }
    }

    [Fact]
    public void Rule_WithEmailAndSmsSwitchedOff_DoesNothing()
    {
        IXrmFakedContext context = Sample("criteria.json", out List<Entity> records);
        context.GetOrganizationService().Update(new Entity("zendaria_criteria", Rule) { ["zendaria_isemail"] = false, ["zendaria_is_sms"] = false });
        RunRule(context, records);

        Assert.Empty(context.CreateQuery("email"));
        Assert.Empty(context.CreateQuery("zendaria_smsmessage"));
    }

    [Fact]
    public void Rule_MatchingNoRecord_SendsNoEmailButStillLogsSms()
    {
        IXrmFakedContext context = Sample("criteria.json", out List<Entity> records);
        string fetchXml = context.CreateQuery("zendaria_criteria").Single().GetAttributeValue<string>("zendaria_fetchxml");
        context.GetOrganizationService().Update(new Entity("zendaria_criteria", Rule) { ["zendaria_fetchxml"] = fetchXml.Replace("Oslo", "Tromso") });
        RunRule(context, records);

        Assert.Empty(context.CreateQuery("email"));
        Assert.Equal(2, context.CreateQuery("zendaria_smsmessage").Count());
    }

    [Fact]
    public void Rule_WithNoEnabledAlertSettings_LogsNoSms()
    {
        IXrmFakedContext context = Sample("criteria.json", out List<Entity> records);
        Entity settings = context.CreateQuery("zendaria_alertsettings").Single();
        context.GetOrganizationService().Update(new Entity(settings.LogicalName, settings.Id) { ["zendaria_issmsalertenabled"] = false });
        RunRule(context, records);

        Assert.Equal(3, context.CreateQuery("email").Count());
        Assert.Empty(context.CreateQuery("zendaria_smsmessage"));
    }

    [Fact]
    public void ReadAlerts_CreatesOneReadAlertPerListedAlert()
    {
        IXrmFakedContext context = Sample("readalerts.json", out List<Entity> records);
        Program.Run(context, "SendSMS.sendSMS", records.Single(r => r.LogicalName == "zendaria_otheroperation"));

        List<Entity> read = context.CreateQuery("zendaria_readalert").ToList();
        List<EntityReference> alerts = read.Select(r => r.GetAttributeValue<EntityReference>("zendaria_alertid")).ToList();
        Assert.Equal(new[] { "a1000000-0000-0000-0000-000000000001", "a1000000-0000-0000-0000-000000000002" }, alerts.Select(a => a.Id.ToString()).OrderBy(id => id));
        Assert.All(alerts, a => Assert.Equal("zendaria_alert", a.LogicalName));
        Assert.All(read, r => Assert.Equal("ac000000-0000-0000-0000-000000000001", r.GetAttributeValue<string>("zendaria_entity_recordid")));
    }

    [Fact]
    public void ReadAlerts_EmptyIdStopsAfterTheReadAlertsAlreadyCreated()
    {
        IXrmFakedContext context = Sample("readalerts.json", out List<Entity> records);
        Entity operation = records.Single(r => r.LogicalName == "zendaria_otheroperation");
        operation["zendaria_alertids"] = "a1000000-0000-0000-0000-000000000001||";

        Assert.Throws<FormatException>(() => Program.Run(context, "SendSMS.sendSMS", operation));
        Assert.Single(context.CreateQuery("zendaria_readalert"));
    }

    [Fact]
    public void Alert_GetsTheNameOfTheRecordThatItsLinkNames()
    {
        Entity alert = RunAlert(new Guid("a1000000-0000-0000-0000-000000000001"));

        Assert.Equal("Litware", alert.GetAttributeValue<string>("zendaria_recordname"));
        Assert.Equal(new[] { 863230000, 863230002 }, alert.GetAttributeValue<OptionSetValueCollection>("zendaria_notificationtype").Select(o => o.Value));
        Assert.False((bool)alert["zendaria_isalertreaded"]);
    }

    [Fact]
    public void Alert_WithALinkOutsideCrm_IsOnlyMarkedUnread()
    {
        Entity alert = RunAlert(new Guid("a1000000-0000-0000-0000-000000000002"));

        Assert.False((bool)alert["zendaria_isalertreaded"]);
        Assert.False(alert.Contains("zendaria_recordname"));
        Assert.False(alert.Contains("zendaria_notificationtype"));
    }

    static Entity RunAlert(Guid id)
    {
        IXrmFakedContext context = Sample("alert.json", out List<Entity> records);
        Program.Run(context, "OtherOpertaions.CreateOfAlert", records.Single(r => r.Id == id));
        return context.CreateQuery("zendaria_alert").Single(a => a.Id == id);
    }

    [Fact]
    public void SendSms_MarksTheMessageSentOnceTheRelayTookIt()
    {
        Entity message = SendSms(1, out string relayed);

        Assert.Equal("sent from +4780000000 to +4790000001: The meeting starts at ten", relayed.Trim());
        Assert.Equal(1, message.GetAttributeValue<OptionSetValue>("statecode").Value);
        Assert.Equal(863230000, message.GetAttributeValue<OptionSetValue>("statuscode").Value);
    }

    [Fact]
    public void SendSms_WithTheTemplateFlag_SendsTheTemplateText()
    {
        SendSms(2, out string relayed);

        Assert.Equal("sent from +4780000000 to +4790000002: Your order is on its way", relayed.Trim());
    }

    [Fact]
    public void SendSms_RefusedByTheRelay_LeavesTheMessageAsItWas()
    {
        Entity message = SendSms(3, out string relayed);

        Assert.Equal("refused: MessageBody is empty", relayed.Trim());
        Assert.Equal(0, message.GetAttributeValue<OptionSetValue>("statecode").Value);
        Assert.False(message.Contains("statuscode"));
    }

    /// <summary>Runs the sample's n-th SendSMS operation with a relay on a free loopback port as its address.</summary>
    static Entity SendSms(int n, out string relayed)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        StringWriter log = new StringWriter();
        IXrmFakedContext context = Sample("sendsms.json", out List<Entity> records);
        using (HttpListener relay = SmsRelay.Start(prefix, log))
            Program.Run(context, "SendSMS.sendSMS", records.Single(r => r.Id == new Guid("0e000000-0000-0000-0000-00000000000" + n)), prefix + "SMSService.svc/SendSMS");
        relayed = log.ToString();
        return context.CreateQuery("zendaria_smsmessage").Single(m => m.Id == new Guid("50000000-0000-0000-0000-00000000000" + n));
    }

    static Guid Party(Entity email, string field)
    {
        return email.GetAttributeValue<Entity[]>(field).Single().GetAttributeValue<EntityReference>("partyid").Id;
    }
}
