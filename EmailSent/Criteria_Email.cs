/*
 * For the plugin's target record, reads the criteria row with the same id, runs its stored
 * FetchXML and emails each listed user an HTML summary that links to every matching record. If SMS
 * is enabled on the criteria and an enabled SMS settings row exists, it also writes one
 * zendaria_smsmessage row for each listed user who has a phone number, carrying the criteria
 * description. Recipients come from a JSON list in zendaria_alert_users, read into
 * EmailUserDetails; without that list neither channel runs. Every read and write goes through one
 * organization service created for the calling user.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EmailSent
{
    /// <summary>
    /// Does all of its work inside Execute and keeps no fields, so each call starts from the
    /// service provider alone.
    /// </summary>
    public class Criteria_Email : IPlugin
    {
        /// <summary>
        /// Method that executes the Microsoft CRM Dynamics plugin.
        /// </summary>
        /// <param name="serviceProvider">Execution IServiceProvider object.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            #region Initialization
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            #endregion
            #region Business Logic
            // Only executions whose Target is a full Entity go on; when Target is absent or is,
            // for example, an EntityReference, Execute returns without doing anything.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)(context.InputParameters["Target"]);
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service acts as context.UserId, so the criteria lookup, the FetchXML query,
                // the created emails and the SMS rows all run under that user's privileges.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                Guid criteriaid = entity.Id;
                // Both filters sit under the query's top-level criteria, which default to And. A
                // row is returned only if its id equals the target's Id and at least one of
                // zendaria_is_sms or zendaria_isemail is true. A criteria with both flags false
                // yields no rows, so nothing is sent.
                QueryExpression query = new QueryExpression() { EntityName = "zendaria_criteria", ColumnSet = new ColumnSet("zendaria_entitylogicalname", "zendaria_isemail", "zendaria_is_sms", "zendaria_serverurl", "createdby", "zendaria_alert_users", "zendaria_fetchxml", "zendaria_name", "zendaria_entity", "zendaria_description", "zendaria_primaryfieldname", "zendaria_primaryfieldid", "zendaria_level"), Criteria = { Filters = { new FilterExpression() { FilterOperator = LogicalOperator.And, Conditions = { new ConditionExpression("zendaria_criteriaid", ConditionOperator.Equal, criteriaid) } }, new FilterExpression() { FilterOperator = LogicalOperator.Or, Conditions = { new ConditionExpression("zendaria_is_sms", ConditionOperator.Equal, true), new ConditionExpression("zendaria_isemail", ConditionOperator.Equal, true) } } } } };
                var records = service.RetrieveMultiple(query).Entities;
                // The filter is on the primary key, so at most one row comes back and records[0]
                // is that row.
                if (records.Count > 0)
                {
                    // Each of these columns is read through the indexer, so each must have a value
                    // on the row; an absent column throws before any alert goes out.
                    string mappedfetchXml = records[0].Attributes["zendaria_fetchxml"].ToString();
                    string primaryentityname = records[0].Attributes["zendaria_entitylogicalname"].ToString();
                    string primaryfieldname = records[0].Attributes["zendaria_primaryfieldname"].ToString();
                    string primaryfieldid = records[0].Attributes["zendaria_primaryfieldid"].ToString();
                    string entity_name = records[0].Attributes["zendaria_entity"].ToString();
                    string serverurl = records[0].Attributes["zendaria_serverurl"].ToString();
                    string description = records[0].Attributes["zendaria_description"].ToString();
                    string level_image = "";
                    string level = records[0].Attributes["zendaria_level"].ToString();

                    // The comparison is exact and case-sensitive. Any other level leaves
                    // level_image empty, so the email has no icon.
                    if (level == "Info")
                    {
                        level_image = "<img style='vertical-align:middle;' src='" + serverurl + "/WebResources/zendaria_icon_information_16'>";
                    }
                    else if (level == "Error")
                    {
                        level_image = "<img style='vertical-align:middle;' src='" + serverurl + "/WebResources/zendaria_icon_warning_16'>";
                    }
                    else if (level == "Critical")
                    {
                        level_image = "<img style='vertical-align:middle;' src='" + serverurl + "/WebResources/zendaria_icon_critical_16'>";
                    }
                    // The creator of the criteria row is the sender of every email built below.
                    Guid id_user = ((EntityReference)records[0].Attributes["createdby"]).Id;
                    List<EmailUserDetails> listofusers = null;
                    if (records[0].Attributes.Contains("zendaria_alert_users"))
                    {
                        string idsofuser = records[0].Attributes["zendaria_alert_users"].ToString();
                        // zendaria_alert_users is expected to be a JSON array of objects with "id"
                        // and "name" keys, matching EmailUserDetails. If the text is not that
                        // shape, ReadObject throws or the cast yields null. With a null list, both
                        // email and SMS are skipped.
                        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(idsofuser));
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<EmailUserDetails>));
                        listofusers = ser.ReadObject(stream) as List<EmailUserDetails>;
                        stream.Close();
                    }
                    if (records[0].Attributes.Contains("zendaria_isemail"))
                    {

                        // Both conditions are needed: the email flag on the row and a user list
                        // that was read from JSON.
                        if (Convert.ToBoolean(records[0].Attributes["zendaria_isemail"]) && listofusers != null)
                        {
                            // The stored FetchXML runs as it is; zero results means no email for
                            // any user.
                            EntityCollection collection = service.RetrieveMultiple(new FetchExpression(mappedfetchXml));
                            if (collection.Entities.Count > 0)
                            {
                                // Html is rebuilt for each user, so each message has its own
                                // greeting but repeats the same list of records.
                                for (int k = 0; k < listofusers.Count; k++)
                                {
                                    Entity email = new Entity("email");
                                    string userfullname = listofusers[k].name;
                                    string Html = "";
                                    // Text from data (the user's name, the description and the
                                    // entity label) is HTML-encoded before it is inserted;
                                    // level_image goes in raw because it is markup built above.
                                    Html = Html + "Hi " + WebUtility.HtmlEncode(userfullname) + ",<br><div><div id=\"signature\"></div></div><div><br></div>";
                                    Html = Html + "<div>" + level_image + " <b> " + WebUtility.HtmlEncode(records[0].Attributes["zendaria_description"].ToString()) + "</b></div></br>";
                                    Html = Html + "<div><b>" + WebUtility.HtmlEncode(entity_name) + ": </b></div>";
                                    // Each returned record appends one single-row link table, so
                                    // three matches give three tables under the entity heading.
                                    foreach (Entity record in collection.Entities)
                                    {
                                        // The attribute named by zendaria_primaryfieldid must
                                        // exist on every returned record, and its string form must
                                        // parse as a Guid. Otherwise the indexer or the Guid
                                        // constructor throws and the rest of the alerts are not
                                        // sent.
                                        Guid id_Value = new Guid(record.Attributes[primaryfieldid].ToString());
                                        // The link text is the value of the column named by
                                        // zendaria_primaryfieldname, which must also be present on
                                        // every record.
                                        string Primary_FieldValue = record.Attributes[primaryfieldname].ToString();
                                        // The from and to arrays are rebuilt and reassigned for
                                        // each record with the same values, so after the loop the
                                        // email has one sender and the current user as its only
                                        // recipient.
                                        Entity[] fromParties = new Entity[1];
                                        Entity[] toParties = new Entity[1];
                                        fromParties[0] = new Entity("activityparty");
                                        fromParties[0]["partyid"] = new EntityReference("systemuser", id_user);
                                        toParties[0] = new Entity("activityparty");
                                        toParties[0]["partyid"] = new EntityReference("systemuser", listofusers[k].id);
                                        email.LogicalName = "email";
                                        email["subject"] = "Smart Alerts:Criteria fulfilled Notification";
                                        // For etn account the href reads serverurl +
                                        // "/main.aspx?etn=account&id=" followed by the Guid in its
                                        // default hyphenated form, then "&pagetype=entityrecord";
                                        // both serverurl and the entity name are HTML-encoded
                                        // inside the attribute.
                                        Html = Html + "<br/>" + "<table><tr><td><a href='" + WebUtility.HtmlEncode(serverurl) + "/main.aspx?etn=" + WebUtility.HtmlEncode(primaryentityname) + "&id=" + id_Value + "&pagetype=entityrecord' target='_blank'>" + WebUtility.HtmlEncode(Primary_FieldValue) + "</a></td></tr>" + "";
                                        Html = Html + "</table>";
                                        email["description"] = Html;
                                        email["to"] = toParties;
                                        email["from"] = fromParties;

                                    }
                                    // One email is created and sent per listed user, after all
                                    // records have been added, not one per record. If the loop
                                    // body never ran, email would have no subject or recipients.
                                    Guid emailId = service.Create(email);
                                    // Creating the email only stores the activity; this request
                                    // with IssueSend true is what asks the server to send it.
                                    SendEmailRequest sendEmailreq = new SendEmailRequest();
                                    sendEmailreq.EmailId = emailId;
                                    sendEmailreq.IssueSend = true;
                                    sendEmailreq.TrackingToken = "";
                                    service.Execute(sendEmailreq);
                                }
                            }



                        }
                    }
                    if (records[0].Attributes.Contains("zendaria_is_sms"))
                    {
                        // SMS also needs both its flag and the user list, and it runs whether or
                        // not the email branch above ran.
                        if (Convert.ToBoolean(records[0].Attributes["zendaria_is_sms"]) && listofusers != null)
                        {
                            // Any settings row with zendaria_issmsalertenabled true qualifies. If
                            // there are several, only the first one returned is used; if there are
                            // none, no SMS rows are written.
                            query = new QueryExpression() { EntityName = "zendaria_alertsettings", ColumnSet = new ColumnSet("zendaria_twiliofrom", "zendaria_twilioauthtoken", "zendaria_twilioaccountsid", "zendaria_issmsalertenabled"), Criteria = { Filters = { new FilterExpression() { FilterOperator = LogicalOperator.And, Conditions = { new ConditionExpression("zendaria_issmsalertenabled", ConditionOperator.Equal, true) } } } } };
                            var settingrecords = service.RetrieveMultiple(query).Entities;
                            if (settingrecords.Count > 0)
                            {
                                // These three columns are read through the indexer and must be
                                // present on the chosen settings row.
                                string fromphonenumber = settingrecords[0].Attributes["zendaria_twiliofrom"].ToString();
                                string authtoken = settingrecords[0].Attributes["zendaria_twilioauthtoken"].ToString();
                                string accountsid = settingrecords[0].Attributes["zendaria_twilioaccountsid"].ToString();
                                for (int n = 0; n < listofusers.Count; n++)
                                {
                                    // Each listed user is fetched by id; an id that matches no
                                    // systemuser is skipped without error.
                                    query = new QueryExpression() { EntityName = "systemuser", ColumnSet = new ColumnSet("fullname", "address1_telephone1", "address1_telephone2", "address1_telephone3"), Criteria = { Filters = { new FilterExpression() { FilterOperator = LogicalOperator.And, Conditions = { new ConditionExpression("systemuserid", ConditionOperator.Equal, listofusers[n].id) } } } } };
                                    var userrecords = service.RetrieveMultiple(query).Entities;
                                    if (userrecords.Count > 0)
                                    {
                                        string phonenumbertosend = "";
                                        // The first telephone column present wins, in the order 1,
                                        // 2, 3. If telephone1 is present but converts to an empty
                                        // string, the later columns are not tried and that user
                                        // gets no SMS row.
                                        if (userrecords[0].Attributes.Contains("address1_telephone1"))
                                        {
                                            phonenumbertosend = Convert.ToString(userrecords[0].Attributes["address1_telephone1"]);
                                        }
                                        else if (userrecords[0].Attributes.Contains("address1_telephone2"))
                                        {
                                            phonenumbertosend = Convert.ToString(userrecords[0].Attributes["address1_telephone2"]);
                                        }
                                        else if (userrecords[0].Attributes.Contains("address1_telephone3"))
                                        {
                                            phonenumbertosend = Convert.ToString(userrecords[0].Attributes["address1_telephone3"]);
                                        }
                                        if (phonenumbertosend != "")
                                        {
                                            // The message text is the criteria's
                                            // zendaria_description, used alike for
                                            // sData.MessageBody, the subject and the stored body.
                                            SMSData sData = new SMSData();
                                            sData.AccountSID = accountsid;
                                            sData.AuthToken = authtoken;
                                            sData.FromMobileNumber = fromphonenumber;
                                            sData.ToMobileNumber = phonenumbertosend;
                                            sData.MessageBody = description;
                                            Entity sms = new Entity("zendaria_smsmessage");
                                            sms["subject"] = description;
                                            sms["zendaria_smsmessagebody"] = description;
                                            sms["zendaria_phonenumber"] = phonenumbertosend;
                                            // The row is created first and its state is set
                                            // afterwards. The retrieve loads only the two status
                                            // columns, so the Update writes back just those and
                                            // the id.
                                            Guid sms_id = service.Create(sms);
                                            Entity update_sms = service.Retrieve("zendaria_smsmessage", sms_id, new ColumnSet("statuscode", "statecode"));
                                            update_sms["statecode"] = new OptionSetValue(1);
                                            update_sms["statuscode"] = new OptionSetValue(863230000);
                                            service.Update(update_sms);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

            }
        }
        #endregion
    }

    /// <summary>
    /// The member names id and name are the JSON keys read from zendaria_alert_users. Renaming them
    /// breaks deserialization.
    /// </summary>
    [DataContract]
    public class EmailUserDetails
    {
        /// <summary>
        /// Read from the JSON as a Guid string; used as the systemuser id both for the email's to
        /// party and for the phone lookup.
        /// </summary>
        [DataMember]
        public Guid id { get; set; }
        /// <summary>
        /// Used only in the email greeting, where it is HTML-encoded.
        /// </summary>
        [DataMember]
        public string name { get; set; }
    }
    /// <summary>
    /// Data contract class to get the SMS data
    /// </summary>
    [DataContract]
    public class SMSData
    {
        /// <summary>
        /// Set from the chosen settings row's zendaria_twilioaccountsid value in Execute.
        /// </summary>
        [DataMember]
        public string AccountSID { get; set; }
        [DataMember]
        public string AuthToken { get; set; }
        [DataMember]
        public string FromMobileNumber { get; set; }
        /// <summary>
        /// Set to the value of the first telephone column present on the user.
        /// </summary>
        [DataMember]
        public string ToMobileNumber { get; set; }
        [DataMember]
        public string MessageBody { get; set; }

    }
    /// <summary>
    /// Data contract class to get the response data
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
