// The start: does the CRM server's part for one plug-in step. It reads an organization file into the
// CRM stand-in (stubs/Crm), runs the named plug-in class on one record of it as a post-operation step,
// and prints the records of the tables that the file's "show" names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: example <plug-in class> <organization file> <target id> [unsecure configuration]");
            return 2;
        }
        JsonElement file = JsonDocument.Parse(File.ReadAllText(args[1])).RootElement;
        IXrmFakedContext context = Load(file, out List<Entity> records);
        Guid targetId = new Guid(args[2]);
        try
        {
            Run(context, args[0], records.Single(r => r.Id == targetId), args.Length > 3 ? args[3] : null);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }
        foreach (JsonElement table in file.GetProperty("show").EnumerateArray())
        {
            foreach (Entity record in context.CreateQuery(table.GetString()))
            {
                Console.WriteLine(record.LogicalName + " " + record.Id);
                foreach (KeyValuePair<string, object> attribute in record.Attributes)
                    Console.WriteLine("  " + attribute.Key + " = " + Text(attribute.Value));
            }
        }
        return 0;
    }

    /// <summary>A new organization holding the file's records, which come back as loaded.</summary>
    public static IXrmFakedContext Load(JsonElement file, out List<Entity> records)
    {
        records = new List<Entity>();
        foreach (JsonElement item in file.GetProperty("records").EnumerateArray())
        {
            Entity record = new Entity(item.GetProperty("logicalName").GetString(), item.GetProperty("id").GetGuid());
            foreach (JsonProperty attribute in item.GetProperty("attributes").EnumerateObject())
                record[attribute.Name] = Value(attribute.Value);
            records.Add(record);
        }
        IXrmFakedContext context = CrmStandIn.New();
        context.Initialize(records);
        if (file.TryGetProperty("metadata", out JsonElement metadata))
            context.InitializeMetadata(metadata.EnumerateArray().Select(Metadata));
        return context;
    }

    /// <summary>An entity's metadata with its primary id and name, the two attributes that it holds.</summary>
    static EntityMetadata Metadata(JsonElement item)
    {
        string primaryId = item.GetProperty("primaryIdAttribute").GetString();
        string primaryName = item.GetProperty("primaryNameAttribute").GetString();
        EntityMetadata entity = new EntityMetadata { LogicalName = item.GetProperty("logicalName").GetString() };
        entity.SetSealedPropertyValue("PrimaryIdAttribute", primaryId);
        entity.SetSealedPropertyValue("PrimaryNameAttribute", primaryName);
        entity.SetSealedPropertyValue("Attributes", new AttributeMetadata[]
        {
            new UniqueIdentifierAttributeMetadata { LogicalName = primaryId },
            new StringAttributeMetadata { LogicalName = primaryName },
        });
        return entity;
    }

    /// <summary>
    /// Creates the plug-in class from the plug-in assembly as the platform does, with the step's
    /// configuration when the class takes it, and runs it with the target.
    /// </summary>
    public static void Run(IXrmFakedContext context, string className, Entity target, string unsecureConfig = null)
    {
        Type type = typeof(EmailSent.Criteria_Email).Assembly.GetType(className, true);
        ConstructorInfo configured = type.GetConstructor(new[] { typeof(string), typeof(string) });
        IPlugin plugin = (IPlugin)(configured != null ? configured.Invoke(new object[] { unsecureConfig, null }) : Activator.CreateInstance(type));
        XrmFakedPluginExecutionContext pluginContext = context.GetDefaultPluginContext();
        pluginContext.InputParameters = new ParameterCollection { { "Target", target } };
        pluginContext.Stage = 40;
        context.ExecutePluginWith(pluginContext, plugin);
    }

    static object Value(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return Guid.TryParse(value.GetString(), out Guid id) ? id : (object)value.GetString();
            case JsonValueKind.True:
            case JsonValueKind.False:
                return value.GetBoolean();
            case JsonValueKind.Number:
                return value.GetInt32();
            default:
                return new EntityReference(value.GetProperty("logicalName").GetString(), value.GetProperty("id").GetGuid());
        }
    }

    static string Text(object value)
    {
        switch (value)
        {
            case EntityReference reference:
                return reference.LogicalName + ":" + reference.Id;
            case OptionSetValue option:
                return option.Value.ToString(CultureInfo.InvariantCulture);
            case OptionSetValueCollection options:
                return string.Join(",", options.Select(o => o.Value));
            case EntityCollection parties:
                return Text(parties.Entities);
            case IEnumerable<Entity> parties:
                return string.Join(",", parties.Select(p => Text(p["partyid"])));
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
