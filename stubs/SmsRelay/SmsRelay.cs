// Stand-in for the SMS relay service that sendSMS posts to, which can't be had here. It answers
// POST /SMSService.svc/SendSMS with the ResponseSMSData JSON: a message with an empty field is refused,
// any other is written to the log as sent (no SMS leaves this machine); each refusal is logged too.
// Every other request gets 404.
//   dotnet run --project stubs/SmsRelay -- http://127.0.0.1:5080/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;

public static class SmsRelay
{
    static readonly string[] Fields = { "AccountSID", "AuthToken", "FromMobileNumber", "ToMobileNumber", "MessageBody" };

    public static void Main(string[] args)
    {
        Start(args[0], Console.Out);
        Console.WriteLine("SMS relay listening on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Answers requests on the prefix until the listener is closed; sent messages go to the log.</summary>
    public static HttpListener Start(string prefix, TextWriter log)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) // the listener was closed, which may fail GetContext before IsListening turns false
                {
                    return;
                }
                Answer(context, log);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Answer(HttpListenerContext context, TextWriter log)
    {
        HttpListenerResponse response = context.Response;
        if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/SMSService.svc/SendSMS")
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }
        JsonElement sms = JsonDocument.Parse(context.Request.InputStream).RootElement;
        string empty = Fields.FirstOrDefault(name => string.IsNullOrEmpty(Field(sms, name)));
        log.WriteLine(empty == null
            ? "sent from " + Field(sms, "FromMobileNumber") + " to " + Field(sms, "ToMobileNumber") + ": " + Field(sms, "MessageBody")
            : "refused: " + empty + " is empty");
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(empty == null
            ? new { StatusCode = "200", Message = "Sent", IsSuccess = true }
            : new { StatusCode = "400", Message = empty + " is empty", IsSuccess = false });
        response.ContentType = "application/json";
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    static string Field(JsonElement sms, string name)
    {
        return sms.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
