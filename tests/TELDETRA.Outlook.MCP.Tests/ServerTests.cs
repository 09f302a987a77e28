using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace TELDETRA.Outlook.MCP.Tests
{
    // Starts the built server as an MCP client does, over a mailbox of .eml files with two stores.
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// A multipart message with a plain-text part and one base64 attachment named ticket.txt;
        /// it starts with a header line, so Mail's header block runs on until this body's own blank
        /// line.
        /// </summary>
        private const string TicketBody = "Content-Type: multipart/mixed; boundary=\"b\"\n\n--b\nContent-Type: text/plain\n\nTicket attached.\n"
            + "--b\nContent-Type: application/octet-stream\nContent-Disposition: attachment; filename=\"ticket.txt\"\n"
            + "Content-Transfer-Encoding: base64\n\naGVsbG8gdGlja2V0\n--b--\n";

        private readonly string _mailbox = Directory.CreateTempSubdirectory("mailbox").FullName;

        public ServerTests()
        {
            // Newest first the days are a2 (5), b1 (4), a3 (3), a1 (1); b1's From has no display
            // name.
            Mail("Alpha", "a1", "VNPAY Ticket <vnticket@noreply.vnpay.vn>", "Your ticket", 1, TicketBody);
            Mail("Alpha", "a2", "Bob <bob@example.com>", "Bob's report", 5, "\nReport.\n");
            Mail("Alpha", "a3", "Dan <dan@example.org>", "Minutes", 3, "\nMinutes.\n");
            Mail("Beta", "b1", "carol@example.com", "Hello from Beta", 4, "\nHello.\n");
        }

        public void Dispose()
        {
            Directory.Delete(_mailbox, true);
        }

        [Fact]
        public void Initialize_AnswersVersionAndServerInfo_NotificationGetsNoAnswer()
        {
            // The notification has no id and must print no line, which Assert.Single checks.
            var answers = Run(_mailbox,
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}",
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");

            var result = Assert.Single(answers).GetProperty("result");
            Assert.Equal("2025-06-18", result.GetProperty("protocolVersion").GetString());
            Assert.Equal("TELDETRA.Outlook.MCP", result.GetProperty("serverInfo").GetProperty("name").GetString());
        }

        [Fact]
        public void ToolsList_NamesFourToolsWithRequiredArguments()
        {
            // Maps each tool to its required arguments joined by commas, or to an empty string
            // when the schema lists none.
            var tools = Run(_mailbox, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}")[0]
                .GetProperty("result").GetProperty("tools").EnumerateArray()
                .ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("inputSchema").TryGetProperty("required", out var r)
                    ? string.Join(",", r.EnumerateArray().Select(a => a.GetString())) : "");

            Assert.Equal(new Dictionary<string, string>
            {
                ["outlook_get_emails"] = "",
                ["outlook_read_email"] = "entryId",
                ["outlook_download_attachments"] = "entryId,targetFolder",
                ["outlook_search_emails"] = ""
            }, tools);
        }

        [Fact]
        public void GetEmails_NewestFirstFromDefaultStore_CountRespected()
        {
            // Only the default store counts: Alpha sorts first among store folders, so Beta's
            // day-4 message is left out and the two newest are days 5 and 3.
            var emails = Result(Run(_mailbox, Call("outlook_get_emails", "{\"count\":2}"))[0]);

            Assert.Equal(new[] { "Bob's report", "Minutes" }, emails.EnumerateArray().Select(e => e.GetProperty("Subject").GetString()));
        }

        [Fact]
        public void SearchEmails_BySenderNameAddressAndSubject_AcrossStores()
        {
            var answers = Run(_mailbox,
                Call("outlook_search_emails", "{\"sender\":\"vnpay ticket\"}"),
                Call("outlook_search_emails", "{\"sender\":\"EXAMPLE.COM\"}"),
                Call("outlook_search_emails", "{\"subject\":\"from beta\"}"));

            Assert.Equal(new[] { "Your ticket@Alpha" }, Found(answers[0]));
            Assert.Equal(new[] { "Bob's report@Alpha", "Hello from Beta@Beta" }, Found(answers[1]));
            Assert.Equal(new[] { "Hello from Beta@Beta" }, Found(answers[2]));
        }

        [Fact]
        public void SearchEmails_QuoteInTerm_BothFiltersTogether_CountAcrossStores()
        {
            var answers = Run(_mailbox,
                Call("outlook_search_emails", "{\"subject\":\"bob's\"}"),
                Call("outlook_search_emails", "{\"sender\":\"example\",\"subject\":\"minutes\"}"),
                Call("outlook_search_emails", "{\"sender\":\"example\",\"count\":2}"));

            Assert.Equal(new[] { "Bob's report@Alpha" }, Found(answers[0]));
            Assert.Equal(new[] { "Minutes@Alpha" }, Found(answers[1]));
            Assert.Equal(new[] { "Bob's report@Alpha", "Hello from Beta@Beta" }, Found(answers[2]));
        }

        [Fact]
        public void ReadEmail_BodyAndAttachmentNames_MissingEntryIdIsError()
        {
            // The second call has no entryId and gets a tool result with isError set, not a
            // JSON-RPC error.
            var answers = Run(_mailbox,
                Call("outlook_read_email", $"{{\"entryId\":\"{TicketId()}\"}}"),
                Call("outlook_read_email", "{}"));

            var email = Result(answers[0]);
            Assert.Equal("Ticket attached.", email.GetProperty("Body").GetString()!.Trim());
            Assert.Equal("ticket.txt", Assert.Single(email.GetProperty("AttachmentNames").EnumerateArray()).GetString());
            Assert.True(answers[1].GetProperty("result").GetProperty("isError").GetBoolean());
        }

        [Fact]
        public void DownloadAttachments_WritesTheirBytesIntoCreatedFolder()
        {
            // The folder does not exist yet and lies inside the mailbox, so Dispose removes it; a
            // later server run would list saved as a store, and this test starts none.
            var target = Path.Combine(_mailbox, "saved", "ticket");

            var answer = Run(_mailbox, Call("outlook_download_attachments", $"{{\"entryId\":\"{TicketId()}\",\"targetFolder\":\"{target}\"}}"))[0];

            var saved = Path.Combine(target, "ticket.txt");
            Assert.Equal(saved, Assert.Single(Result(answer).GetProperty("downloadedFiles").EnumerateArray()).GetString());
            Assert.Equal("hello ticket", File.ReadAllText(saved));
        }

        [Fact]
        public void Errors_UnknownTool_NotJson_OutlookNotRunning()
        {
            var answers = Run(_mailbox, Call("outlook_delete_email", "{}"), "not json");
            var notRunning = Run(null, Call("outlook_get_emails", "{}"))[0].GetProperty("result");

            Assert.Equal(-32601, answers[0].GetProperty("error").GetProperty("code").GetInt32());
            Assert.Equal(-32603, answers[1].GetProperty("error").GetProperty("code").GetInt32());
            Assert.Equal(JsonValueKind.Null, answers[1].GetProperty("id").ValueKind);
            Assert.True(notRunning.GetProperty("isError").GetBoolean());
            Assert.Contains("Outlook is not currently running", notRunning.GetProperty("content")[0].GetProperty("text").GetString());
        }

        private void Mail(string store, string name, string from, string subject, int day, string body)
        {
            // The day follows a literal 0, so only 1 to 9 give a two-digit day; a body that starts
            // with a newline ends the headers.
            var inbox = Directory.CreateDirectory(Path.Combine(_mailbox, store, "Inbox")).FullName;
            File.WriteAllText(Path.Combine(inbox, name + ".eml"),
                $"From: {from}\nTo: me@example.net\nSubject: {subject}\nDate: 0{day} Jun 2026 10:00:00 +0000\nMIME-Version: 1.0\n{body}");
        }

        private string TicketId()
        {
            return Result(Run(_mailbox, Call("outlook_search_emails", "{\"subject\":\"ticket\"}"))[0])[0].GetProperty("EntryId").GetString()!;
        }

        private static string Call(string tool, string arguments)
        {
            // Every request uses id 1, and arguments goes in as raw JSON.
            return $"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{{\"name\":\"{tool}\",\"arguments\":{arguments}}}}}";
        }

        private static JsonElement Result(JsonElement answer)
        {
            return JsonDocument.Parse(answer.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        }

        private static IEnumerable<string> Found(JsonElement answer)
        {
            return Result(answer).EnumerateArray().Select(e => $"{e.GetProperty("Subject").GetString()}@{e.GetProperty("Account").GetString()}");
        }

        private static List<JsonElement> Run(string? mailbox, params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Runs the server assembly that sits next to the test assembly, through the dotnet
            // host.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TELDETRA.Outlook.MCP.dll"));
            // Drops any inherited value, so a null mailbox means Outlook is not running.
            start.Environment.Remove("OUTLOOK_STANDIN_MAILBOX");
            if (mailbox != null)
            {
                start.Environment["OUTLOOK_STANDIN_MAILBOX"] = mailbox;
            }

            using var server = Process.Start(start)!;
            // Standard error is drained in the background so that a full pipe cannot block the
            // server.
            server.ErrorDataReceived += (_, _) => { };
            server.BeginErrorReadLine();
            foreach (var line in lines)
            {
                server.StandardInput.WriteLine(line);
            }
            // Closing input gives the server end of file; ReadToEnd returns when the server closes
            // its output, and notifications add no lines.
            server.StandardInput.Close();
            var answers = server.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.True(server.WaitForExit(30000));
            return answers.Select(a => JsonDocument.Parse(a).RootElement).ToList();
        }
    }
}
