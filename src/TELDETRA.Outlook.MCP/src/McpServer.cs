/*
 * Runs a line-based JSON-RPC server over standard input and output that exposes Outlook mailbox
 * operations as MCP tools. ListenAsync reads one message per line and passes it to
 * ProcessMessageAsync. ProcessMessageAsync answers the initialize handshake and tools/list itself,
 * and hands tools/call to HandleToolCallAsync. HandleToolCallAsync calls the shared
 * IOutlookService and wraps its serialized result as text content. Every reply leaves through
 * SendResponse or SendError, which each write one JSON line to stdout, while all diagnostics go to
 * stderr so they never mix with protocol output. Messages are handled one at a time, each awaited
 * before the next line is read.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TELDETRA.Outlook.MCP.Services;

namespace TELDETRA.Outlook.MCP
{
    public class McpServer
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Resolved once in the constructor, and every tool call goes through this instance;
        /// Program registers it as a singleton, so it is one object for the whole process.
        /// </summary>
        private readonly IOutlookService _outlookService;

        public McpServer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _outlookService = serviceProvider.GetRequiredService<IOutlookService>();
        }

        /// <summary>
        /// Loops until ReadLineAsync returns null at end of stream, so the method completes only
        /// when the client closes stdin. Blank lines are skipped and get no reply.
        /// </summary>
        public async Task ListenAsync()
        {
            using var reader = new StreamReader(Console.OpenStandardInput());
            
            string jsonLine;
            while ((jsonLine = await reader.ReadLineAsync()) != null)
            {
                if (string.IsNullOrWhiteSpace(jsonLine))
                    continue;

                // Only the first 200 characters are logged; Math.Min keeps Substring from throwing
                // on shorter lines, so a 50-character line is logged whole.
                Console.Error.WriteLine($"[MCP] << {jsonLine.Substring(0, Math.Min(jsonLine.Length, 200))}");

                // An exception escaping a message, such as invalid JSON thrown by JsonNode.Parse,
                // is reported as -32603 and the loop goes on to the next line. The request id is
                // unknown at this point, so SendError writes a null id.
                try
                {
                    await ProcessMessageAsync(jsonLine);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[MCP] ERROR: {ex.Message}");
                    SendError(null, -32603, $"Internal error: {ex.Message}");
                }
            }
        }

        private async Task ProcessMessageAsync(string jsonLine)
        {
            // Returns null for the literal text null, which is silently ignored; invalid JSON
            // throws instead and is handled by ListenAsync.
            var request = JsonNode.Parse(jsonLine);
            if (request == null) return;

            // ToString on a JSON string node yields its unquoted value, so the comparisons below
            // are against the plain method name.
            var method = request["method"]?.ToString();
            var idNode = request["id"];

            // No method and no id implies an empty/invalid message
            if (method == null && idNode == null) return;

            if (method == "initialize")
            {
                // Handshake reply advertising a tools capability as an empty object, with a fixed
                // protocol version and server info.
                var initResponse = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["result"] = new JsonObject
                    {
                        ["protocolVersion"] = "2025-06-18",
                        ["capabilities"] = new JsonObject
                        {
                            ["tools"] = new JsonObject()
                        },
                        ["serverInfo"] = new JsonObject
                        {
                            ["name"] = "TELDETRA.Outlook.MCP",
                            ["version"] = "1.0.0"
                        }
                    }
                };
                // DeepClone is needed because a JsonNode can have only one parent, and idNode
                // still belongs to request; attaching it directly would throw
                // InvalidOperationException. The copy keeps the id's JSON type, so a numeric id 7
                // comes back as 7, not "7".
                if (idNode != null) initResponse["id"] = idNode.DeepClone();
                SendResponse(initResponse);
            }
            else if (method == "notifications/initialized" || method == "notifications/cancelled")
            {
                // Notifications don't require response
                return;
            }
            else if (method == "tools/list")
            {
                // The names here must match the strings HandleToolCallAsync compares against, or a
                // call falls through to "Method not found". Only entryId and targetFolder are
                // marked required; count, sender and subject are optional and get their defaults
                // in HandleToolCallAsync.
                var tools = new JsonArray
                {
                    CreateToolDef(
                        "outlook_get_emails", 
                        "Lấy danh sách các email gần đây trong hộp thư đến (Inbox) của Outlook. Trả về EntryID người gửi tiêu đề.", 
                        new JsonObject {
                            ["count"] = new JsonObject { ["type"] = "integer", ["description"] = "Số lượng email cần lấy (mặc định 10)" }
                        }
                    ),
                    CreateToolDef(
                        "outlook_read_email", 
                        "Đọc chi tiết nội dung (body) và danh sách file đính kèm của một email thông qua EntryID.", 
                        new JsonObject {
                            ["entryId"] = new JsonObject { ["type"] = "string", ["description"] = "EntryID của email cần đọc" }
                        },
                        new JsonArray { "entryId" }
                    ),
                    CreateToolDef(
                        "outlook_download_attachments", 
                        "Tải toàn bộ file đính kèm của một email vào thư mục cụ thể để AI có thể đọc file bằng công cụ view_file.", 
                        new JsonObject {
                            ["entryId"] = new JsonObject { ["type"] = "string", ["description"] = "EntryID của email có file đính kèm" },
                            ["targetFolder"] = new JsonObject { ["type"] = "string", ["description"] = "Đường dẫn thư mục tuyệt đối trên đĩa cứng để lưu file" }
                        },
                        new JsonArray { "entryId", "targetFolder" }
                    ),
                    CreateToolDef(
                        "outlook_search_emails",
                        "Tìm kiếm email trong Inbox theo tên/địa chỉ người gửi (sender) hoặc từ khóa tiêu đề (subject). Dùng DASL filter nên rất nhanh, tìm được cả email cũ.",
                        new JsonObject {
                            ["sender"] = new JsonObject { ["type"] = "string", ["description"] = "Lọc theo tên hoặc email người gửi (ví dụ: 'VNPAY', 'vnticket@noreply.vnpay.vn')" },
                            ["subject"] = new JsonObject { ["type"] = "string", ["description"] = "Lọc theo từ khóa trong tiêu đề email" },
                            ["count"] = new JsonObject { ["type"] = "integer", ["description"] = "Số lượng email tối đa (mặc định 50)" }
                        }
                    )
                };

                var response = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["result"] = new JsonObject
                    {
                        ["tools"] = tools
                    }
                };
                if (idNode != null) response["id"] = idNode.DeepClone();
                SendResponse(response);
            }
            else if (method == "tools/call")
            {
                // The whole request is passed on because the handler reads params itself and sends
                // its own reply.
                await HandleToolCallAsync(idNode, request);
            }
        }

        /// <summary>
        /// Wraps the property map in a JSON Schema of type "object". The "required" key is left out
        /// entirely when no array is given, rather than written as null or empty. The given nodes
        /// are attached without copying, so each call needs freshly created JsonObject and
        /// JsonArray instances, as the tools/list literal provides.
        /// </summary>
        private JsonObject CreateToolDef(string name, string description, JsonObject properties, JsonArray? required = null)
        {
            var schema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties
            };
            if (required != null)
            {
                schema["required"] = required;
            }

            return new JsonObject
            {
                ["name"] = name,
                ["description"] = description,
                ["inputSchema"] = schema
            };
        }

        /// <summary>
        /// Dispatches on params.name and turns the service result into a single text content item
        /// holding indented JSON. A failure inside a known tool, including a missing argument,
        /// becomes a normal result with isError true, so the client sees the message. Only an
        /// unrecognised tool name produces a JSON-RPC error (-32601). If params or name is absent,
        /// toolName is null and the call is treated as unknown.
        /// </summary>
        private async Task HandleToolCallAsync(JsonNode idNode, JsonNode request)
        {
            var paramsNode = request["params"];
            var toolName = paramsNode?["name"]?.ToString();
            var argsNode = paramsNode?["arguments"];

            try
            {
                // Every known branch overwrites this, and the unknown branch returns before it is
                // used.
                string resultText = "";
                
                if (toolName == "outlook_get_emails")
                {
                    int count = 10;
                    // An explicit JSON null counts as absent because the indexer then returns a
                    // null node, so the default of 10 stays.
                    if (argsNode?["count"] != null)
                    {
                        // GetValue<int> throws when count is not a JSON number that fits an int,
                        // such as "10" sent as a string or 2.5. The catch below turns that into an
                        // isError result.
                        count = argsNode["count"]!.GetValue<int>();
                    }
                    var emails = _outlookService.GetEmails(count);
                    resultText = JsonSerializer.Serialize(emails, new JsonSerializerOptions { WriteIndented = true });
                }
                else if (toolName == "outlook_read_email")
                {
                    var entryId = argsNode?["entryId"]?.ToString();
                    // IsNullOrEmpty rejects both a missing key and an empty string before Outlook
                    // is touched.
                    if (string.IsNullOrEmpty(entryId)) throw new ArgumentException("entryId is required.");
                    var email = _outlookService.ReadEmail(entryId);
                    resultText = JsonSerializer.Serialize(email, new JsonSerializerOptions { WriteIndented = true });
                }
                else if (toolName == "outlook_download_attachments")
                {
                    var entryId = argsNode?["entryId"]?.ToString();
                    var targetFolder = argsNode?["targetFolder"]?.ToString();
                    if (string.IsNullOrEmpty(entryId) || string.IsNullOrEmpty(targetFolder))
                        throw new ArgumentException("entryId and targetFolder are required.");
                    
                    var files = _outlookService.DownloadAttachments(entryId, targetFolder);
                    // Wrapping the list in an anonymous object makes the text read
                    // {"downloadedFiles": [...]} rather than a bare array; an empty list means
                    // nothing was saved.
                    resultText = JsonSerializer.Serialize(new { downloadedFiles = files }, new JsonSerializerOptions { WriteIndented = true });
                }
                else if (toolName == "outlook_search_emails")
                {
                    var senderFilter = argsNode?["sender"]?.ToString();
                    var subjectFilter = argsNode?["subject"]?.ToString();
                    // Search defaults to 50 results, against 10 for outlook_get_emails. When
                    // sender or subject is absent it stays null, and SearchEmails then applies no
                    // filter for it.
                    int sCount = 50;
                    if (argsNode?["count"] != null)
                        sCount = argsNode["count"]!.GetValue<int>();
                    
                    var results = _outlookService.SearchEmails(senderFilter, subjectFilter, sCount);
                    resultText = JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true });
                }
                else
                {
                    // The early return keeps a success response from also being sent.
                    SendError(idNode, -32601, $"Method not found: {toolName}");
                    return;
                }

                var response = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["result"] = new JsonObject
                    {
                        ["content"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["type"] = "text",
                                ["text"] = resultText
                            }
                        }
                    }
                };
                if (idNode != null) response["id"] = idNode.DeepClone();
                SendResponse(response);
            }
            catch (Exception ex)
            {
                // Mirrors the success shape with ex.Message after the tool name, for example
                // "Error executing 'outlook_read_email': entryId is required.".
                var errResponse = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["result"] = new JsonObject
                    {
                        ["isError"] = true,
                        ["content"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["type"] = "text",
                                ["text"] = $"Error executing '{toolName}': {ex.Message}"
                            }
                        }
                    }
                };
                if (idNode != null) errResponse["id"] = idNode.DeepClone();
                SendResponse(errResponse);
            }
        }

        /// <summary>
        /// The client reads line by line, so each message must be one line. ToJsonString produces
        /// compact output and escapes newlines inside strings, including the indented resultText,
        /// which keeps each message on one line. Flushing sends the reply at once instead of
        /// leaving it buffered.
        /// </summary>
        private void SendResponse(JsonObject responseObj)
        {
            var jsonStr = responseObj.ToJsonString();
            Console.Error.WriteLine($"[MCP] >> {jsonStr.Substring(0, Math.Min(jsonStr.Length, 200))}");
            Console.WriteLine(jsonStr);
            Console.Out.Flush();
        }

        /// <summary>
        /// Builds a JSON-RPC error object. When no id is known, the id member is still written, as
        /// JSON null. Unlike SendResponse, it logs the whole message to stderr, not a 200-character
        /// prefix.
        /// </summary>
        private void SendError(JsonNode? idNode, int code, string message)
        {
            var errObj = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["error"] = new JsonObject
                {
                    ["code"] = code,
                    ["message"] = message
                }
            };
            if (idNode != null) errObj["id"] = idNode.DeepClone();
            else errObj["id"] = JsonValue.Create((string?)null);

            var jsonStr = errObj.ToJsonString();
            Console.Error.WriteLine($"[MCP] >> ERROR: {jsonStr}");
            Console.WriteLine(jsonStr);
            Console.Out.Flush();
        }
    }
}
