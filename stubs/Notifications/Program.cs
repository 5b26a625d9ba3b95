// Stands in for the SSO's outside services, which are not to be had here: an SMTP server (netDumbster)
// on port 2525, and the SMS gateway (POST /sms) and CIBA notification service (POST /ciba) on
// http://localhost:5002. It prints each message it receives.
using System.Text.Json;
using netDumbster.smtp;

using var smtp = SimpleSmtpServer.Start(2525);
smtp.MessageReceived += (_, e) =>
    Console.WriteLine($"mail to {string.Join(", ", e.Message.ToAddresses.Select(a => a.Address))}: {e.Message.MessageParts[0].BodyData}");

var app = WebApplication.Create(args);
app.Urls.Add("http://localhost:5002");
app.MapPost("sms", (JsonElement sms) => Console.WriteLine($"sms: {sms}"));
app.MapPost("ciba", (JsonElement notification) => Console.WriteLine($"ciba: {notification}"));
app.Run();
