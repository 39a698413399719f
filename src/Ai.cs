/*
 * Stores the AI provider settings as one JSON object in the store's key-value table and uses them
 * to send chat completions either to the Anthropic messages API or to an OpenAI-style chat
 * completions endpoint. Load reads the settings again on every call, so a Save takes effect on the
 * next request. Converse builds the body and headers for the chosen provider. Post sends the
 * request synchronously and turns failures into exceptions with readable messages. Plan, Agent and
 * Chat build system prompts from the dialect, schema and glossary, then pull SQL out of the reply
 * with ExtractSql or a JSON match.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Setu.Server;

/// <summary>
/// AI assistant: calls Anthropic or any OpenAI-compatible endpoint (OpenAI, Ollama, LM Studio,
/// a proxy) straight from the desktop server, so no key ships with the app and nothing leaves
/// the machine beyond the provider the user configured.
/// </summary>
public static class Ai
{
    /// <summary>
    /// One client is shared by all calls. The 180-second timeout allows for long completions, and a
    /// timeout reaches callers through Post's catch as a "Could not reach" error.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };

    const string SettingsKey = "ai.settings";

    /// <summary>
    /// Missing, unparsable or non-object settings all fall back to an empty object, so callers get
    /// defaults instead of an exception.
    /// </summary>
    static JsonObject Load(Store s)
    {
        string? raw = s.GetKv(SettingsKey);
        try { if (raw is not null && JsonNode.Parse(raw) is JsonObject o) return o; } catch { }
        return new JsonObject();
    }

    /// <summary>
    /// Builds what the frontend may display: the key itself is left out, and only whether one is
    /// stored plus a hint is returned. For example, a 20-character key shows its first 4 and last 3
    /// characters around an ellipsis, while a key of 1 to 8 characters shows only "saved".
    /// </summary>
    public static object PublicSettings(Store s)
    {
        var o = Load(s);
        string key = o["apiKey"]?.ToString() ?? "";
        return new Dictionary<string, object?>
        {
            ["provider"] = o["provider"]?.ToString() ?? "anthropic",
            ["baseUrl"] = o["baseUrl"]?.ToString() ?? "",
            ["model"] = o["model"]?.ToString() ?? "",
            ["hasKey"] = key.Length > 0,
            ["keyHint"] = key.Length > 8 ? key[..4] + "…" + key[^3..] : (key.Length > 0 ? "saved" : ""),
        };
    }

    public static void Save(Store s, Ctx x)
    {
        // Starting from the stored object keeps any fields this method does not write.
        var o = Load(s);
        o["provider"] = x.S("provider") ?? "anthropic";
        o["baseUrl"] = (x.S("baseUrl") ?? "").Trim();
        o["model"] = (x.S("model") ?? "").Trim();
        string? key = x.S("apiKey");
        // clearKey takes priority over a supplied key. Otherwise the key is replaced only when a
        // non-blank one is sent, so saving other fields with an empty key box keeps the old key.
        if (x.B("clearKey")) o["apiKey"] = "";
        else if (!string.IsNullOrWhiteSpace(key)) o["apiKey"] = key.Trim();
        s.SetKv(SettingsKey, o.ToJsonString());
    }

    /// <summary>
    /// Single-turn wrapper: sends one user message with no history.
    /// </summary>
    static string Complete(Store s, string system, string user)
        => Converse(s, system, new() { new("user", user) });

    /// Full multi-turn completion. Throws on provider errors with the provider's own message.
    public static string Converse(Store s, string system, List<KeyValuePair<string, string>> msgs)
    {
        var o = Load(s);
        string provider = o["provider"]?.ToString() ?? "anthropic";
        string key = o["apiKey"]?.ToString() ?? "";
        string model = o["model"]?.ToString() ?? "";
        // Trailing slashes are removed so the path appended below never produces a double slash.
        string baseUrl = (o["baseUrl"]?.ToString() ?? "").Trim().TrimEnd('/');

        // On the Anthropic path a key is mandatory, and the system prompt goes in its own body
        // field rather than being sent as a message.
        if (provider == "anthropic")
        {
            if (key.Length == 0) throw new Exception("No API key set. Open Settings (the gear icon) and add your key.");
            if (model.Length == 0) model = "claude-sonnet-5-5";
            string url = (baseUrl.Length == 0 ? "https://api.anthropic.com" : baseUrl) + "/v1/messages";
            var arr = new JsonArray();
            foreach (var (role, content) in msgs) arr.Add(new JsonObject { ["role"] = role, ["content"] = content });
            var body = new JsonObject
            {
                ["model"] = model, ["max_tokens"] = 3000, ["system"] = system, ["messages"] = arr,
            };
            var resp = JsonNode.Parse(Post(url, body, req =>
            {
                req.Headers.Add("x-api-key", key);
                req.Headers.Add("anthropic-version", "2023-06-01");
            }));
            // The reply's content array can hold several blocks. Only blocks of type text are
            // joined, and an absent array gives an empty string.
            var sb = new StringBuilder();
            if (resp?["content"] is JsonArray parts)
                foreach (var p in parts)
                    if (p?["type"]?.ToString() == "text") sb.Append(p["text"]?.ToString());
            return sb.ToString();
        }
        else
        {
            // Only the provider value "ollama" switches the defaults to the local server and a
            // local model. Any other non-Anthropic value uses the OpenAI defaults unless a base
            // URL is set.
            bool local = provider == "ollama";
            if (baseUrl.Length == 0) baseUrl = local ? "http://localhost:11434/v1" : "https://api.openai.com/v1";
            // A key is required only when the URL targets api.openai.com. Local or proxy endpoints
            // may run keyless, and in that case no Authorization header is sent.
            if (key.Length == 0 && baseUrl.Contains("api.openai.com"))
                throw new Exception("No API key set. Open Settings (the gear icon) and add your key.");
            if (model.Length == 0) model = local ? "llama3.1" : "gpt-4o-mini";
            string url = baseUrl + "/chat/completions";
            // The system prompt is sent as the first message, with role system, ahead of the
            // caller's turns.
            var arr = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = system } };
            foreach (var (role, content) in msgs) arr.Add(new JsonObject { ["role"] = role, ["content"] = content });
            var body = new JsonObject { ["model"] = model, ["messages"] = arr };
            var resp = JsonNode.Parse(Post(url, body, req =>
            {
                if (key.Length > 0) req.Headers.Add("Authorization", "Bearer " + key);
            }));
            // Only the first choice is read. A missing or empty choices array yields an empty
            // string rather than an error.
            return resp?["choices"] is JsonArray { Count: > 0 } choices ? choices[0]?["message"]?["content"]?.ToString() ?? "" : "";
        }
    }

    /// <summary>
    /// Blocks on both the send and the body read, so the calling thread waits for the whole
    /// completion. The headers callback runs after the content is set, which lets each provider add
    /// its own auth headers.
    /// </summary>
    static string Post(string url, JsonObject body, Action<HttpRequestMessage> headers)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        headers(req);
        HttpResponseMessage res;
        // Transport failures, including the client timeout, are rewrapped with the target URL so
        // the user can see which endpoint failed.
        try { res = Http.Send(req); }
        catch (Exception e) { throw new Exception("Could not reach the AI provider (" + url + "): " + e.Message); }
        using (res)
        {
            string raw = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode)
            {
                string msg = raw;
                // Both provider styles put readable text under error.message. When the body is not
                // JSON or lacks that field, the raw body is used instead, cut to 400 characters so
                // the exception stays short.
                try { msg = JsonNode.Parse(raw)?["error"]?["message"]?.ToString() ?? raw; } catch { }
                if (msg.Length > 400) msg = msg[..400] + "…";
                throw new Exception("AI provider returned " + (int)res.StatusCode + ": " + msg);
            }
            return raw;
        }
    }

    static string ExtractSql(string text, bool strict)
    {
        // Strict mode matches only a ```sql fence, so doctor mode skips its ```ddl blocks; loose
        // mode takes the first fence of any kind, with or without a language tag, and leaves the tag out.
        var m = Regex.Match(text, strict ? @"```sql\s*\n(.*?)```" : @"```(?:sql|\w+(?=[ \t]*\n))?\s*\n?(.*?)```",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Only the first matching fence is returned, trimmed. No fence yields an empty string,
        // which callers treat as no SQL. For example, "```SQL\nselect 1\n```" gives "select 1" in
        // both modes, because matching ignores case.
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// Turn a free-text goal into reviewable steps: the model returns JSON, only the first
    /// statement of each step is kept, DROP/TRUNCATE/ALTER steps are dropped, and the rest
    /// are labelled so the frontend can show read vs change.
    public static object Plan(Store s, string dialect, string schema, string goal)
    {
        string system =
            "You are Setu's careful data agent for a " + dialect + " database. Turn the user's goal into " +
            "a short ordered plan of SQL steps.\n" +
            "Reply with ONLY a JSON object, no prose and no code fence: " +
            "{\"summary\": \"one sentence\", \"steps\": [{\"title\": \"short title\", \"sql\": \"exactly one statement\"}]}\n" +
            "Rules: at most 8 steps; each step is exactly ONE statement; start with read-only SELECT steps that investigate; " +
            "add INSERT/UPDATE/DELETE steps only if the goal needs changes; every UPDATE and DELETE must have a specific WHERE clause; " +
            "never DROP, TRUNCATE or ALTER; use only the tables and columns below; quote identifiers the way " + dialect + " requires.\nTables:\n" +
            schema + Glossary.Describe(s);
        string raw = Complete(s, system, "Goal: " + goal).Trim();
        // The greedy match runs from the first { to the last }, which drops any prose or fence
        // wrapped around the object.
        var m = Regex.Match(raw, @"\{.*\}", RegexOptions.Singleline);
        if (!m.Success) throw new Exception("The AI did not return a plan. Try rephrasing the goal.");
        // Text that is not valid JSON throws from the parser itself. Valid JSON that is not an
        // object gives the message below.
        if (JsonNode.Parse(m.Value) is not JsonObject plan) throw new Exception("The AI returned an unreadable plan.");

        var steps = new List<object>();
        if (plan["steps"] is JsonArray arr)
            foreach (var n in arr)
            {
                string sql = (n?["sql"]?.ToString() ?? "").Trim();
                if (sql == "") continue;
                // Only the first element of Executor.Split's result is kept, so each step carries
                // a single statement even if the model joined several.
                string? stmt = Executor.Split(sql).FirstOrDefault();
                if (stmt is null) continue;
                // This filter checks only the leading keyword, case-insensitively. Other writes
                // are kept and marked with Api.IsWrite's result so the frontend can label them.
                if (Regex.IsMatch(stmt, @"^\s*(drop|truncate|alter)\b", RegexOptions.IgnoreCase)) continue;
                steps.Add(new Dictionary<string, object?>
                {
                    ["title"] = n?["title"]?.ToString() ?? "Step",
                    ["sql"] = stmt,
                    ["write"] = Api.IsWrite(stmt),
                });
                if (steps.Count >= 12) break;
            }
        return new Dictionary<string, object?> { ["summary"] = plan["summary"]?.ToString() ?? "", ["steps"] = steps };
    }

    /// One agent turn: the model either asks to run a read-only query (returns sql) or finishes
    /// with its answer (returns final). The frontend owns the loop.
    public static object Agent(Store s, string dialect, string schema, List<KeyValuePair<string, string>> msgs)
    {
        string system =
            "You are Setu's data analyst for a " + dialect + " database. Answer the user's question by running read-only queries.\n" +
            "To run a query, reply with ONE ```sql fenced block containing a single SELECT or WITH statement (limit rows, aggregate when possible) " +
            "and one short line saying what you are checking. You will receive the result and may run more queries (at most 6 in total). " +
            "When you have enough evidence, reply starting with FINAL: followed by a clear answer with the key numbers, plus what the data cannot tell you. " +
            "Never invent numbers. Use only these tables:\n" + schema + Glossary.Describe(s);
        // The whole conversation is passed in on every turn, so the server holds no agent state
        // between turns.
        string text = Converse(s, system, msgs).Trim();
        // Loose extraction also accepts an untagged fence. The final flag is true only when the
        // reply begins with FINAL:, so one reply can carry both SQL and a final answer.
        return new Dictionary<string, object?>
        {
            ["text"] = text,
            ["sql"] = ExtractSql(text, false),
            ["final"] = text.TrimStart().StartsWith("FINAL:", StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Dispatches on mode. ping, filter, explain_table, doctor and edit each return early with
    /// their own prompt, while explain, fix and any other value share the general prompt below.
    /// Every branch returns text and sql, with sql empty where no SQL is expected.
    /// </summary>
    public static object Chat(Store s, string dialect, string schema, string mode, string prompt, string sql, string error,
        string? table = null, string? extra = null)
    {
        // A minimal request that checks the stored settings and connectivity; provider errors
        // propagate as exceptions.
        if (mode == "ping")
            return new Dictionary<string, object?> { ["text"] = Complete(s, "Reply with the single word OK.", "ping").Trim(), ["sql"] = "" };

        // An empty schema leaves out the header entirely instead of sending an empty section.
        string tables = string.IsNullOrWhiteSpace(schema) ? "" : "Schema (table(column type)):\n" + schema + "\n";

        if (mode == "filter")
        {
            string sys = "You help filter the rows of table \"" + table + "\" in a " + dialect + " database. " +
                "Using only the columns in the schema, reply with exactly two lines and nothing else:\n" +
                "WHERE: <a boolean condition without the WHERE keyword, or empty>\n" +
                "ORDER BY: <an ordering expression without the ORDER BY keywords, or empty>\n" +
                "Use " + dialect + " syntax. Never use semicolons or comments.";
            // The two-line reply is returned as raw text; splitting it into WHERE and ORDER BY is
            // left to the caller.
            return new Dictionary<string, object?> { ["text"] = Complete(s, sys, tables + "Request: " + prompt).Trim(), ["sql"] = "" };
        }
        if (mode == "explain_table")
        {
            string sys = "You document database tables for non-technical readers. For the " + dialect + " table \"" + table + "\", " +
                "reply with ONLY a JSON object (no markdown fences): {\"summary\": \"one or two sentences on what the table stores\", " +
                "\"columns\": {\"<column name>\": \"short plain-English meaning; mention valid values or formats if you can tell\"}}. " +
                "Include every column.";
            // Here extra carries sample rows, whereas in doctor mode it carries the execution
            // plan.
            string sample = string.IsNullOrWhiteSpace(extra) ? "" : "Sample rows (tab separated):\n" + extra + "\n";
            return new Dictionary<string, object?> { ["text"] = Complete(s, sys, tables + sample).Trim(), ["sql"] = "" };
        }
        if (mode == "doctor")
        {
            string sys = "You are a " + dialect + " performance expert. Given a query, its execution plan (may be empty) and the schema, reply with: " +
                "(1) up to 6 short bullets explaining in plain English why the query is slow or could be; " +
                "(2) any index suggestions as CREATE INDEX statements inside ```ddl fenced blocks; " +
                "(3) if a better version exists, ONLY that rewritten query (same results) inside one ```sql fenced block. " +
                "Be concrete and honest; say so if the query already looks fine.";
            string userText = tables + "Query:\n" + sql + "\n" + (string.IsNullOrWhiteSpace(extra) ? "(no execution plan available)" : "Execution plan:\n" + extra);
            string text = Complete(s, sys, userText).Trim();
            // Strict extraction ensures a CREATE INDEX inside a ddl fence is never taken as the
            // rewritten query. With no sql fence, sql is empty.
            return new Dictionary<string, object?> { ["text"] = text, ["sql"] = ExtractSql(text, true) };
        }
        if (mode == "edit")
        {
            string sys = "You are Setu's data-editing assistant for a " + dialect + " database. " +
                "Write exactly ONE statement (UPDATE, DELETE or INSERT) in a ```sql fenced block that does what the user asks, " +
                "using only the tables and columns in the schema. Always include a WHERE clause for UPDATE and DELETE unless the user " +
                "clearly wants every row. Never write DROP, TRUNCATE or ALTER. Then add one sentence saying what it changes.";
            string text = Complete(s, sys, tables + "Request: " + prompt).Trim();
            return new Dictionary<string, object?> { ["text"] = text, ["sql"] = ExtractSql(text, false) };
        }

        // Unlike the early-return branches, this prompt includes the glossary.
        var system = new StringBuilder();
        system.Append("You are Setu's SQL assistant working with a ").Append(dialect).Append(" database. ");
        system.Append("Use only the tables and columns listed in the schema; if something needed is missing, say so. ");
        system.Append("Quote identifiers the way ").Append(dialect).Append(" requires. ");
        system.Append(Glossary.Describe(s));
        if (mode == "explain") system.Append("Explain the given SQL in plain language, briefly and concretely. Do not rewrite it.");
        else
        {
            system.Append("Reply with exactly one SQL statement in a single ```sql fenced block, then at most two short sentences of explanation. ");
            system.Append("Prefer read-only SELECT queries. Never write DROP, TRUNCATE, DELETE or UPDATE unless the user explicitly asks for it.");
        }

        var user = new StringBuilder();
        user.Append(tables);
        // fix sends the failing SQL together with its error. Any other mode sends the request,
        // with the editor content attached as optional context.
        if (mode == "explain") user.Append("SQL to explain:\n" + sql);
        else if (mode == "fix") user.Append("This SQL failed.\nSQL:\n" + sql + "\nError:\n" + error + "\nReturn a corrected statement.");
        else user.Append("Request: " + prompt + (string.IsNullOrWhiteSpace(sql) ? "" : "\n\nCurrent editor content for context:\n" + sql));

        string resp = Complete(s, system.ToString(), user.ToString()).Trim();
        return new Dictionary<string, object?> { ["text"] = resp, ["sql"] = ExtractSql(resp, false) };
    }
}
