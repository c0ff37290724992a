/*
 * uvc mcp as an AI client drives it: JSON-RPC lines through in-memory streams into UvcCli.Run
 * behind the licence check, then the tools (compare, summary, changes and paging through
 * uvc_next) and the rules of refusal (allowed folders, arguments, licence).
 */
using System.Text;
using System.Text.Json.Nodes;
using UwVCmp.Core;

namespace UwVCmp.Tests;

/// <summary>
/// Each server run happens in process: Serve feeds request lines in through a UvcEnvironment's
/// StdIn and parses the JSON lines written to its StdOut. Tool, Envelope and Refused start a fresh
/// run per call. A compareId from one run is still used in later runs that share t["data"], so
/// compare results are kept in that data folder between runs.
/// </summary>
public sealed class McpTests
{
    static (int Code, List<JsonObject> Replies, string Out, string Err) Serve(string data, string[] argv, params string[] lines)
        => Serve(data, true, argv, lines);

    /// <summary>
    /// The environment reports the given licence state, does nothing on revalidation and sets
    /// NoDisplay. It sends all the lines joined by newlines, with a final newline, and Run returns
    /// once that input is used up.
    /// </summary>
    static (int Code, List<JsonObject> Replies, string Out, string Err) Serve(string data, bool licensed, string[] argv, params string[] lines)
    {
        var output = new MemoryStream();
        var env = new UvcEnvironment
        {
            Licensed = () => licensed,
            RevalidateLicense = () => { },
            DataFolder = data,
            NoDisplay = true,
            StdIn = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n")),
            StdOut = output,
        };
        var (code, _, err) = Uvc.Run(env, ["mcp", .. argv]);
        var text = Encoding.UTF8.GetString(output.ToArray());
        // The output is parsed as one JSON reply per line only when it starts with '{'. Other
        // output, such as the --help text, leaves Replies empty, and its text stays in Out.
        var replies = text.StartsWith('{') ? text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => (JsonObject)JsonNode.Parse(l)!).ToList() : [];
        return (code, replies, text, err);
    }

    /// <summary>
    /// This builds a JSON-RPC 2.0 request. "params" is null when no parameters are given.
    /// </summary>
    static string Request(int id, string method, JsonObject? parameters = null)
        => new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }.ToJsonString();

    static string Call(string tool, JsonObject args, int id = 1) => Request(id, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = args });

    /// <summary>One tool call in its own server run: the result (content, structuredContent, isError).</summary>
    static JsonObject Tool(TempDir t, string tool, JsonObject args, bool licensed = true, params string[] argv)
        => (JsonObject)Serve(t["data"], licensed, ["--allow", t["in"], .. argv], Call(tool, args)).Replies.Single()["result"]!;

    /// <summary>
    /// Envelope gives the structuredContent of one licensed tool call.
    /// </summary>
    static JsonObject Envelope(TempDir t, string tool, JsonObject args, params string[] argv)
        => (JsonObject)Tool(t, tool, args, true, argv)["structuredContent"]!;

    [Fact]
    public void ServerGivesItsInfoInstructionsAndTools()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(t["in"]);
        // The server receives initialize, then the initialized notification, then tools/list.
        var (code, replies, _, _) = Serve(t["data"], ["--allow", t["in"]],
            Request(1, "initialize", new JsonObject { ["protocolVersion"] = "2025-03-26", ["capabilities"] = new JsonObject() }),
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
            Request(2, "tools/list"));
        Assert.Equal(0, code);
        // There are only two replies, with ids 1 and 2: the notification gets no reply.
        Assert.Equal(["1", "2"], replies.Select(r => r["id"]?.ToJsonString() ?? ""));

        var init = replies[0]["result"]!;
        Assert.Equal(("uvc", "UwVCmp（uvc）", UvcCli.Version), ((string)init["serverInfo"]!["name"]!, (string)init["serverInfo"]!["title"]!, (string)init["serverInfo"]!["version"]!));
        Assert.StartsWith("UwVCmp（uvc）で、2 つのファイル", (string)init["instructions"]!);

        var tools = replies[1]["result"]!["tools"]!.AsArray();
        Assert.Equal(["uvc_compare", "uvc_summary", "uvc_changes", "uvc_next"], tools.Select(x => (string)x!["name"]!));
        // Only uvc_compare is marked as not read-only; the other three tools are.
        Assert.Equal([false, true, true, true], tools.Select(x => (bool)x!["annotations"]!["readOnlyHint"]!));
        Assert.Equal(["old", "new"], tools[0]!["inputSchema"]!["required"]!.AsArray().Select(x => (string)x!));
    }

    [Fact]
    public void CompareSummarizeAndPageThroughTheChangesOfATextPair()
    {
        using var t = new TempDir();
        // Of the 60 lines, b changes 5, 15, 25, 35, 45 and 55 by adding "x". That makes 6 added, 6
        // deleted and 54 same lines, in 6 places.
        var a = t.Write("in/a.txt", string.Concat(Enumerable.Range(1, 60).Select(i => $"line {i}\n")));
        var b = t.Write("in/b.txt", string.Concat(Enumerable.Range(1, 60).Select(i => i % 10 == 5 ? $"line {i}x\n" : $"line {i}\n")));

        var compare = Tool(t, "uvc_compare", new JsonObject { ["old"] = a, ["new"] = b });
        Assert.False((bool)compare["isError"]!);
        var o = compare["structuredContent"]!;
        var id = (string)o["compareId"]!;
        Assert.Equal(("ok", "text", a, false), ((string)o["status"]!, (string)o["mode"]!, (string)o["old"]!, (bool)o["reused"]!));
        Assert.Equal("{\"same\":false,\"oldLines\":60,\"newLines\":60,\"addedLines\":6,\"deletedLines\":6,\"changedPlaces\":6,\"sameLines\":54}", o["summary"]!.ToJsonString());
        Assert.Equal("{}", o["warnings"]!.ToJsonString());
        Assert.Equal($"比較 ID {id}（比べました）: 追加 6 行・削除 6 行・変更の箇所 6。", (string)compare["content"]![0]!["text"]!);
        // Comparing the same pair again in a new run reports reused as true.
        Assert.True((bool)Envelope(t, "uvc_compare", new JsonObject { ["old"] = a, ["new"] = b })["reused"]!);

        var summary = Envelope(t, "uvc_summary", new JsonObject { ["compareId"] = id });
        Assert.Equal("[{\"group\":\"added\",\"count\":6},{\"group\":\"deleted\",\"count\":6}]", summary["groups"]!.ToJsonString());
        Assert.Equal(6, (int)summary["hunks"]!);

        // --max-lines 2 caps each page; the cursor carries the filter and the next offset.
        var args = new JsonObject { ["compareId"] = id, ["filter"] = new JsonObject { ["kind"] = "added" }, ["limit"] = 50 };
        var page = Envelope(t, "uvc_changes", args, "--max-lines", "2");
        Assert.Equal((6, 2, 2), ((int)page["total"]!, (int)page["returned"]!, (int)page["nextOffset"]!));
        var seen = new List<string>();
        // Each page's lines are collected as "op newLine text". The loop stops at the first page
        // that has no nextCursor.
        for (var pages = 1; ; pages++)
        {
            seen.AddRange(page["items"]!.AsArray().SelectMany(i => i!["lines"]!.AsArray()).Select(l => $"{l!["op"]} {l["newLine"]} {l["text"]}"));
            if (page["nextCursor"] is not { } cursor)
            {
                Assert.Equal(3, pages);
                break;
            }
            // uvc_next continues the changes listing and names uvc_changes as its tool.
            page = Envelope(t, "uvc_next", new JsonObject { ["cursor"] = (string)cursor! }, "--max-lines", "2");
            Assert.Equal("uvc_changes", (string)page["tool"]!);
        }
        Assert.Equal(new[] { 5, 15, 25, 35, 45, 55 }.Select(i => $"added {i} line {i}x"), seen);
    }

    /// <summary>A product table: A01 +30%, A02 −5% and stock, B01 from 0, B02 not a number, C02 deleted, D01 added twice (a duplicate key).</summary>
    static string CompareTable(TempDir t)
    {
        // Traced against the old table: A01's price goes 100→130 (+30%), A02's price goes 200→190
        // (−5%) and its stock 3→4, B01's price rises from 0, and B02's price becomes "n/a". C02 is
        // gone, and D01 appears twice. That gives 4 changed rows with 5 changed cells, 2 added
        // rows, 1 deleted row and 1 same row (C01), plus 1 duplicate key on the new side.
        var a = t.Write("in/old.csv", "code,name,price,stock\nA01,apple,100,5\nA02,apricot,200,3\nB01,banana,0,7\nB02,blueberry,50,1\nC01,cherry,300,2\nC02,citron,80,9\n");
        var b = t.Write("in/new.csv", "code,name,price,stock\nA01,apple,130,5\nA02,apricot,190,4\nB01,banana,20,7\nB02,blueberry,n/a,1\nC01,cherry,300,2\nD01,date,90,1\nD01,date,91,1\n");
        var o = Envelope(t, "uvc_compare", new JsonObject { ["old"] = a, ["new"] = b, ["keys"] = new JsonArray("code"), ["numericColumns"] = new JsonArray("price") });
        Assert.Equal("table", (string)o["mode"]!);
        Assert.Equal("{\"same\":false,\"oldRows\":6,\"newRows\":7,\"addedRows\":2,\"deletedRows\":1,\"changedRows\":4,\"changedCells\":5,\"sameRows\":1}", o["summary"]!.ToJsonString());
        Assert.Equal("{\"duplicateKeys\":{\"old\":0,\"new\":1}}", o["warnings"]!.ToJsonString());
        return (string)o["compareId"]!;
    }

    [Fact]
    public void TableComparisonIsSummarizedByKindColumnAndKeyPrefixWithThresholds()
    {
        using var t = new TempDir();
        var id = CompareTable(t);
        string Groups(string groupBy) => Envelope(t, "uvc_summary", new JsonObject { ["compareId"] = id, ["groupBy"] = groupBy })["groups"]!.ToJsonString();

        // Four price cells changed (A01, A02, B01, B02), and one stock cell (A02).
        Assert.Equal("[{\"group\":\"price\",\"changedCells\":4},{\"group\":\"stock\",\"changedCells\":1}]", Groups("column"));
        // "keyPrefix:code:1" groups the rows by the first character of code. The groups come out
        // as A, B, D, C, with totals 3, 2, 2 and 1.
        Assert.Equal("[{\"group\":\"A\",\"added\":0,\"deleted\":0,\"changedCells\":3,\"total\":3},{\"group\":\"B\",\"added\":0,\"deleted\":0,\"changedCells\":2,\"total\":2},"
            + "{\"group\":\"D\",\"added\":2,\"deleted\":0,\"changedCells\":0,\"total\":2},{\"group\":\"C\",\"added\":0,\"deleted\":1,\"changedCells\":0,\"total\":1}]", Groups("keyPrefix:code:1"));

        // A price threshold of 20% keeps only A01's +30%. B01 (old value 0) and B02 (not a number)
        // show up under needsReview instead, along with the one duplicate key on the new side.
        var s = Envelope(t, "uvc_summary", new JsonObject { ["compareId"] = id, ["thresholds"] = new JsonArray(new JsonObject { ["column"] = "price", ["changePercent"] = 20 }) });
        Assert.Equal("[{\"group\":\"added\",\"count\":2},{\"group\":\"deleted\",\"count\":1},{\"group\":\"changed\",\"count\":5,\"rows\":4}]", s["groups"]!.ToJsonString());
        Assert.Equal("[{\"column\":\"price\",\"changePercent\":20,\"count\":1,\"top\":[{\"kind\":\"changed\",\"key\":{\"code\":\"A01\"},\"column\":\"price\",\"old\":\"100\",\"new\":\"130\",\"changePercent\":30}]}]",
            s["thresholds"]!.ToJsonString());
        Assert.Equal((1, 1, 1), ((int)s["needsReview"]!["oldValueZero"]!["count"]!, (int)s["needsReview"]!["notNumeric"]!["count"]!, (int)s["needsReview"]!["duplicateKeys"]!["new"]!));

        // Groups past top go on through the cursor.
        var first = Envelope(t, "uvc_summary", new JsonObject { ["compareId"] = id, ["groupBy"] = "keyPrefix:code:1", ["top"] = 3 });
        var rest = Envelope(t, "uvc_next", new JsonObject { ["cursor"] = (string)first["nextCursor"]! });
        Assert.Equal((3, "C", false), (first["groups"]!.AsArray().Count, (string)rest["groups"]![0]!["group"]!, rest.ContainsKey("nextCursor")));
    }

    [Fact]
    public void TableChangesAreFilteredAndPaged()
    {
        using var t = new TempDir();
        var id = CompareTable(t);
        // Keys writes each item as "kind:code:column:" followed by its changePercent or, when
        // there is none, its reason.
        string Keys(JsonObject page) => string.Join(" ", page["items"]!.AsArray().Select(i => $"{i!["kind"]}:{i["key"]!["code"]}:{i["column"]}:{i["changePercent"] ?? i["reason"]}"));
        JsonObject Changes(JsonObject filter, int? limit = null)
        {
            var args = new JsonObject { ["compareId"] = id, ["filter"] = filter };
            if (limit is { } l) args["limit"] = l;
            return Envelope(t, "uvc_changes", args);
        }

        // The price filter finds 4 changes. A limit of 3 returns A01, A02 and B01 with the next
        // offset at 3, and the next page holds only B02.
        var price = Changes(new JsonObject { ["column"] = "price" }, limit: 3);
        Assert.Equal(("changed:A01:price:30 changed:A02:price:-5 changed:B01:price:", 4, 3), (Keys(price), (int)price["total"]!, (int)price["nextOffset"]!));
        var next = Envelope(t, "uvc_next", new JsonObject { ["cursor"] = (string)price["nextCursor"]! });
        Assert.Equal(("changed:B02:price:", false), (Keys(next), next.ContainsKey("nextCursor")));

        Assert.Equal("changed:A01:price:30", Keys(Changes(new JsonObject { ["thresholds"] = new JsonArray(new JsonObject { ["column"] = "price", ["changePercent"] = 20 }) })));
        Assert.Equal("changed:B01:price:oldValueZero changed:B02:price:notNumeric", Keys(Changes(new JsonObject { ["needsReview"] = true })));
        // The two D01 rows come out as two added items, and C02 as a deleted item. None of these
        // items has a column.
        Assert.Equal("added:D01:: added:D01:: deleted:C02::", Keys(Changes(new JsonObject { ["kind"] = "added" })) + " " + Keys(Changes(new JsonObject { ["kind"] = "deleted" })));
        // The key filter gives both of A02's changed cells.
        Assert.Equal("changed:A02:price:-5 changed:A02:stock:", Keys(Changes(new JsonObject { ["key"] = "A02" })));
    }

    [Fact]
    public void RefusalsGiveTheirStatusAndTheServerGoesOn()
    {
        using var t = new TempDir();
        var a = t.Write("in/a.txt", "x\n");
        var b = t.Write("in/b.csv", "id,v\n1,2\n");
        var outside = t.Write("out/o.txt", "secret\n");
        // link.txt inside the allowed folder points outside it, while inner.txt points at a file
        // inside it.
        File.CreateSymbolicLink(t["in/link.txt"], outside);
        File.CreateSymbolicLink(t["in/inner.txt"], a);
        (string Status, string Error, JsonNode? Missing) Refused(string tool, JsonObject args)
        {
            var result = Tool(t, tool, args);
            Assert.True((bool)result["isError"]!);
            var e = result["structuredContent"]!;
            return ((string)e["status"]!, (string)e["error"]!, e["missing"]);
        }

        Assert.Equal("ok", (string)Envelope(t, "uvc_compare", new JsonObject { ["old"] = t["in/inner.txt"], ["new"] = a })["status"]!);
        // Each of these is refused as invalid_input with an error naming the allowed folder: a
        // path outside the folder, a link leading out of it, a relative path, and a path whose
        // ".." leaves the folder.
        foreach (var path in new[] { outside, t["in/link.txt"], "in/a.txt", t["in/../out/o.txt"] })
        {
            var (status, error, _) = Refused("uvc_compare", new JsonObject { ["old"] = path, ["new"] = a });
            Assert.Equal("invalid_input", status);
            Assert.Contains(t["in"], error);
        }
        Assert.Contains("知らない引数です: bogus", Refused("uvc_compare", new JsonObject { ["old"] = a, ["new"] = a, ["bogus"] = 1 }).Error);
        // keys given as a string instead of an array is refused as invalid_input.
        Assert.Equal("invalid_input", Refused("uvc_compare", new JsonObject { ["old"] = a, ["new"] = a, ["keys"] = "id" }).Status);
        // mode "table" without keys is refused as missing_parameters, and "missing" lists keys. A
        // call with no old path gets the same status.
        var noKeys = Refused("uvc_compare", new JsonObject { ["old"] = b, ["new"] = b, ["mode"] = "table" });
        Assert.Equal(("missing_parameters", "[\"keys\"]"), (noKeys.Status, noKeys.Missing!.ToJsonString()));
        Assert.Equal("missing_parameters", Refused("uvc_compare", new JsonObject { ["new"] = a }).Status);

        var cursor = new JsonObject();
        // McpCursor.Attach makes a cursor for a compare of the outside path. Like "zzz", it is
        // refused by uvc_next as unreadable.
        UwView.Pro.Core.Mcp.McpCursor.Attach(cursor, "uvc_compare", new JsonObject { ["old"] = outside, ["new"] = a });
        foreach (var bad in new[] { "zzz", (string)cursor["nextCursor"]! })
            Assert.Contains("cursor が読めません", Refused("uvc_next", new JsonObject { ["cursor"] = bad }).Error);

        foreach (var tool in new[] { "uvc_compare", "uvc_summary", "uvc_changes", "uvc_next" })
        {
            // Without a licence every tool answers license_required, even with empty arguments,
            // and its text starts with the licence message.
            var result = Tool(t, tool, new JsonObject(), licensed: false);
            Assert.Equal("license_required", (string)result["structuredContent"]!["status"]!);
            Assert.StartsWith("ライセンスが要ります: ", (string)result["content"]![0]!["text"]!);
        }
    }

    [Fact]
    public void McpNeedsAllowedFoldersAndPrintsItsHelp()
    {
        using var t = new TempDir();
        // Without --allow the server exits 2. An allowed folder that does not exist also exits 2.
        // --help exits 0 with its text on standard output.
        var none = Serve(t["data"], []);
        Assert.Equal(2, none.Code);
        Assert.Contains("--allow <フォルダ> で渡してください", none.Err);
        var missing = Serve(t["data"], ["--allow", t["nowhere"]]);
        Assert.Equal(2, missing.Code);
        Assert.Contains("許可フォルダが見つかりません", missing.Err);

        var help = Serve(t["data"], ["--help"]);
        Assert.Equal(0, help.Code);
        Assert.StartsWith("uvc mcp — AI", help.Out);

        // The allow file: comments and blank lines skipped, folders that are gone reported.
        Directory.CreateDirectory(t["in"]);
        var a = t.Write("in/a.txt", "x\n");
        // The allow file holds a comment, a blank line, a missing folder and the real folder. The
        // missing folder is reported on standard error and skipped, and the comparison inside the
        // real folder still succeeds.
        var list = t.Write("allow", $"# folders\n\n{t["gone"]}\n{t["in"]}\n");
        var served = Serve(t["data"], ["--allow-file", list], Call("uvc_compare", new JsonObject { ["old"] = a, ["new"] = a }));
        Assert.Equal(0, served.Code);
        Assert.Contains("許可フォルダが見つからないので飛ばします: " + t["gone"], served.Err);
        Assert.Equal("ok", (string)served.Replies.Single()["result"]!["structuredContent"]!["status"]!);
    }
}
