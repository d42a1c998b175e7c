/*
 * Runs as a CRM plug-in on zendaria_otheroperation targets and acts on the exact text in
 * zendaria_comments. For "SendSMS" it reads the first SMS-enabled zendaria_alertsettings row, then
 * the zendaria_smsmessage the target points to, and sometimes that message's template. It packs
 * sender credentials, recipient and text into an SMSData object and posts it as JSON to url. A
 * ResponseSMSData reply with IsSuccess true moves the message to a new state. For "ReadAlerts" it
 * splits a "||"-joined id list and creates one zendaria_readalert per id. CRM builds the class
 * through the constructor first, so url already holds the configured address when Execute runs.
 */
using System;
using System.Text;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;



namespace SendSMS
{
    using System.Net;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    /// <summary>
    /// Acts on zendaria_otheroperation targets and branches on zendaria_comments. "SendSMS" posts
    /// one message to the relay service. "ReadAlerts" creates one read-alert record per listed
    /// alert id. Any other value does nothing.
    /// </summary>
    public class sendSMS : IPlugin
    {
        // The relay service's address: the plug-in step's unsecure configuration, when it is set.
        string url = "https://messaging-relay.example/SMSService.svc/SendSMS";

        /// <summary>
        /// CRM hands a plug-in its step's unsecure and secure configuration through this constructor.
        /// </summary>
        public sendSMS(string unsecureConfig, string secureConfig)
        {
            // An empty or null unsecure configuration keeps the default address. Any other string
            // becomes the URL as it stands, so a malformed value only fails later at new Uri,
            // inside the try.
            if (!string.IsNullOrEmpty(unsecureConfig))
            {
                url = unsecureConfig;
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the tracing service from the service provider.
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                // Obtain the target entity from the input parameters.
                Entity entity = (Entity)context.InputParameters["Target"];

                // Obtain the organization service reference.
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Queries, creates and updates made through this service run as the user who
                // triggered the step.
                IOrganizationService organizationService = serviceFactory.CreateOrganizationService(context.UserId);

            // Anything other than the expected entity returns before any attribute is read.
            if (entity.LogicalName != "zendaria_otheroperation")
            {
                return;
            }

            // Indexing Attributes throws KeyNotFoundException when zendaria_comments is absent,
            // which fails the step. The comparisons below are exact and case-sensitive.
            var comments = entity.Attributes["zendaria_comments"].ToString();
          
            if(comments == "SendSMS")
            {
                // zendaria_smsmessageid must be an EntityReference. Its Id is used twice: to load
                // the message and, after a successful send, to update it.
                Guid activityid = ((EntityReference)entity.Attributes["zendaria_smsmessageid"]).Id;
                
                #region GetSMSSettings
                // Only rows with SMS alerts enabled match. If several match, only the first
                // returned is used, and the query sets no order.
                QueryExpression query = new QueryExpression
                {
                    EntityName = "zendaria_alertsettings",
                    ColumnSet = new ColumnSet("zendaria_twiliofrom", "zendaria_twilioauthtoken",
                                 "zendaria_twilioaccountsid", "zendaria_issmsalertenabled"),
                    Criteria =
                {
                    Filters =  {
                    new FilterExpression
                    {
                        FilterOperator=LogicalOperator.And,

                        Conditions=
                        {
                        new ConditionExpression("zendaria_issmsalertenabled",ConditionOperator.Equal,true),

}
}
}
}
};


                      
              DataCollection<Entity> collectionsmssettings = organizationService.RetrieveMultiple(query).Entities;
                    #endregion
                        // With no enabled settings row the method ends silently and nothing is
                        // sent.
                        if(collectionsmssettings.Count>0)
                    {

                        // All three columns must be present on the settings row, or indexing
                        // Attributes throws.
                        var fromnumber = collectionsmssettings[0].Attributes["zendaria_twiliofrom"].ToString();
                        var authtoken = collectionsmssettings[0].Attributes["zendaria_twilioauthtoken"].ToString();
                        var accountsid = collectionsmssettings[0].Attributes["zendaria_twilioaccountsid"].ToString();





                        // Reuses query to load the message activity by its primary key, so at most
                        // one row comes back.
                        query = new QueryExpression
                        {
                            EntityName = "zendaria_smsmessage",
                            ColumnSet = new ColumnSet("zendaria_smsmessagebody","zendaria_phonenumber", "zendaria_usesmstemplate", "zendaria_smstemplate"),
                            Criteria =
                {
                    Filters =  {
                    new FilterExpression
                    {
                        FilterOperator=LogicalOperator.And,

                        Conditions=
                        {
                        new ConditionExpression("activityid",ConditionOperator.Equal,activityid),

}
}
}
}
                        };




                        DataCollection<Entity> collectionsms = organizationService.RetrieveMultiple(query).Entities;

                        if (collectionsms.Count > 0)
                        {
                            string strmsgbody = "";
                            string strnumber = "";

                            // Without a phone number nothing is sent and no error is raised.
                            if(collectionsms[0].Attributes.Contains("zendaria_phonenumber"))
                            {
                                if (collectionsms[0].Attributes.Contains("zendaria_usesmstemplate"))
                                {
                                    // The value goes to text and back: a stored true becomes
                                    // "True", which Convert.ToBoolean accepts.
                                    bool useSMSTemplate = Convert.ToBoolean(collectionsms[0].Attributes["zendaria_usesmstemplate"].ToString());
                                    if (useSMSTemplate)
                                    {
                                        // If template use is on but no template is set, strmsgbody
                                        // stays empty and an empty body is sent.
                                        if (collectionsms[0].Attributes.Contains("zendaria_smstemplate"))
                                        {

                                            Guid smsTemplateId = ((EntityReference)collectionsms[0].Attributes["zendaria_smstemplate"]).Id;



                                            query = new QueryExpression
                                            {
                                                EntityName = "zendaria_smstemplate",
                                                ColumnSet = new ColumnSet("zendaria_description", "zendaria_name"),
                                                Criteria =
                {
                    Filters =  {
                    new FilterExpression
                    {
                        FilterOperator=LogicalOperator.And,

                        Conditions=
                        {
                        new ConditionExpression("zendaria_smstemplateid",ConditionOperator.Equal,smsTemplateId),

}
}
}
}
                                            };




                                            DataCollection<Entity> collectiontemplates = organizationService.RetrieveMultiple(query).Entities;
                                            // A template reference that matches no row falls back
                                            // to the message's own body.
                                            if (collectiontemplates.Count > 0)
                                            {
                                                // The template's zendaria_description column, not
                                                // zendaria_name, supplies the text.
                                                strmsgbody = collectiontemplates[0].Attributes["zendaria_description"].ToString();

                                            }
                                            else
                                            {
                                                strmsgbody = collectionsms[0].Attributes["zendaria_smsmessagebody"].ToString();
                                            }
                                        }

                                    }
                                    else
                                    {
                                        strmsgbody = collectionsms[0].Attributes["zendaria_smsmessagebody"].ToString();
                                    }


                                }
                                else
                                {
                                    // With no zendaria_usesmstemplate value at all, the message's
                                    // own body is used.
                                    strmsgbody = collectionsms[0].Attributes["zendaria_smsmessagebody"].ToString();
                                }
                                strnumber = collectionsms[0].Attributes["zendaria_phonenumber"].ToString();

                                // The relay gets credentials, sender, recipient and text in one
                                // JSON object whose member names are the property names.
                                SMSData smsData = new SMSData();
                                smsData.AccountSID = accountsid;
                                smsData.AuthToken = authtoken;
                                smsData.FromMobileNumber = fromnumber;
                                smsData.ToMobileNumber = strnumber;
                                smsData.MessageBody = strmsgbody;
                                MemoryStream memoryStream = new MemoryStream();

                                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SMSData));

                                serializer.WriteObject(memoryStream, smsData);
                                // Rewinds after WriteObject so ReadToEnd returns the whole JSON
                                // text instead of an empty string.
                                memoryStream.Position = 0;
                                StreamReader streamReader = new StreamReader(memoryStream);

                                var data = streamReader.ReadToEnd();



                                // Any failure in the request, the response or the status update is
                                // caught. It is rethrown as InvalidPluginExecutionException with
                                // the original as inner exception, and CRM reports that as the
                                // step's error.
                                try
                                {


                             

                                    var request = (HttpWebRequest)WebRequest.Create(new Uri(url));
                                    request.Accept = "application/json";
                                    request.ContentType = "application/json";
                                    request.Method = "POST";




                                    // Create POST data and convert it to a byte array.

                                    UTF8Encoding encoding = new UTF8Encoding();
                                    // The JSON text is encoded as UTF-8 bytes, the same text the
                                    // content type declares as JSON.
                                    byte[] bytes = encoding.GetBytes(data);
                                    // Writing and closing the request stream before GetResponse
                                    // completes the body. GetResponse then sends the request and
                                    // waits for the reply.
                                    Stream objStream = request.GetRequestStream();
                                    objStream.Write(bytes, 0, bytes.Length);
                                    objStream.Close();

                                    // GetResponse throws a WebException for an error HTTP status,
                                    // so control goes to the catch, which fails the step, and the
                                    // message keeps its current state.
                                    var httpResponse = request.GetResponse();
                                    var responseStream = httpResponse.GetResponseStream();
                                    StreamReader reader = new StreamReader(responseStream);
                                    DataContractJsonSerializer responseSerializer = new DataContractJsonSerializer(typeof(ResponseSMSData));

                                    // The whole reply is buffered in a MemoryStream, so the reader
                                    // and response can be closed before deserializing.
                                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadToEnd()));
                                    reader.Close();
                                    httpResponse.Close();


                                    // The reply must be a JSON object. Members it lacks keep their
                                    // defaults, so a reply with no IsSuccess reads as false.
                                    ResponseSMSData responseData = (ResponseSMSData)responseSerializer.ReadObject(ms);


                                    // When IsSuccess is false, nothing is updated and no error is
                                    // raised, so the message keeps its current state.
                                    if (responseData.IsSuccess)
                                    {

                                        Entity smsMessage = organizationService.Retrieve("zendaria_smsmessage", activityid, new ColumnSet("statuscode", "statecode"));
                                        // The statecode and statuscode are set together because
                                        // they must form a valid pair for the entity. An invalid
                                        // pair makes Update throw, and the catch reports it.
                                        smsMessage["statecode"] = new OptionSetValue(1);
                                        smsMessage["statuscode"] = new OptionSetValue(863230000);
                                        organizationService.Update(smsMessage);
                                    }


                                }
                                catch (Exception ex)
                                {
                                    throw new InvalidPluginExecutionException("The SMS message could not be sent: " + ex.Message, ex);
                                }
                            }



                        }
                    }


                }
                else if(comments == "ReadAlerts")
                {
                    // Both attributes must be on the target, or this branch does nothing.
                    if (entity.Attributes.Contains("zendaria_alertids")
                        && entity.Attributes.Contains("zendaria_entity_recordid"))
                    {
                        string strIds = entity.Attributes["zendaria_alertids"].ToString();
                        // StringSplitOptions.None keeps empty pieces. For example, "a||b" gives
                        // two ids, but "a||b||" gives three, the last one empty.
                        string[] alertIds = strIds.Split(new string[] { "||" }, StringSplitOptions.None);
                        string strEntityRecordId = entity.Attributes["zendaria_entity_recordid"].ToString();

                        for (int i = 0; i < alertIds.Length; i++)
                        {
                            // Each piece must be a Guid string. An empty or malformed piece throws
                            // FormatException and ends the loop, after earlier pieces have already
                            // produced records.
                            Guid alertId = new Guid(alertIds[i]);
                           
                            Entity readAlert = new Entity("zendaria_readalert");

                            // Each read alert links to its zendaria_alert. The record id is copied
                            // as plain text, not as a reference.
                            readAlert["zendaria_alertid"] = new EntityReference("zendaria_alert",alertId);
                            readAlert["zendaria_entity_recordid"] = strEntityRecordId;
                            organizationService.Create(readAlert);
                        }
                    }
                }
            }
        }

      
    }


    /// <summary>
    /// Request body for the relay. DataContractJsonSerializer writes only members marked
    /// DataMember, each under its property name.
    /// </summary>
    [DataContract]
    public class SMSData
    {
        [DataMember]
        public string AccountSID { get; set; }
        [DataMember]
        public string AuthToken { get; set; }
        [DataMember]
        public string FromMobileNumber { get; set; }
        [DataMember]
        public string ToMobileNumber { get; set; }
        [DataMember]
        public string MessageBody { get; set; }
    }

    /// <summary>
    /// Reply from the relay. Execute checks only IsSuccess to decide whether the message is
    /// updated.
    /// </summary>
    [DataContract]
    public class ResponseSMSData
    {
        [DataMember]
        public string StatusCode { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public bool IsSuccess { get; set; }

    }
}
