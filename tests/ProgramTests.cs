/*
 * End-to-end tests that run the sync program through Harness against the StandIns API and database
 * processes, then check what it wrote by querying PostgreSQL and reading the API's printed lines.
 * Each test first shapes the API's answers by passing edited JSON to Serve. It then runs the
 * program once or more and asserts on rows in cache_inbound, its geometry views,
 * cache_lookup_for_search and cache_metadata, and on console and log text. Every test instance
 * starts from a dropped dbo schema, the shipped data and version 1.007, so no test depends on
 * another's run.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace BelteTec.Tests;

/// <summary>
/// Every class in this collection gets the same StandIns instance, and xUnit runs the collection's
/// tests one at a time, which the shared database and data file need.
/// </summary>
[Collection("stand-ins")]
public class ProgramTests
{
    readonly StandIns stubs;

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test: it drops
    /// dbo, serves a fresh copy of the shipped data, and puts back the version that
    /// NewerVersionIsDownloadedBesideTheExe raises to 1.008.
    /// </summary>
    public ProgramTests(StandIns stubs)
    {
        this.stubs = stubs;
        stubs.ResetDatabase();
        stubs.Serve(StandIns.Data());
        stubs.SetVersion("1.007");
    }

    /// <summary>
    /// The settings are appended after the defaults in StandIns.Config. Any ERROR line or a missing
    /// finish line fails the calling test before its own asserts run.
    /// </summary>
    Run Sync(params string[] settings)
    {
        var run = Harness.RunProgram(stubs.Config(settings));
        Assert.DoesNotContain("ERROR", run.Console);
        Assert.Contains("Finished processing.", run.Console);
        return run;
    }

    // A first sync fills the table, its geometry, the views, the lookup table and cache_metadata, and posts its status.
    [Fact]
    public void FullSyncFillsTablesViewsAndLookupAndPostsStatus()
    {
        var data = StandIns.Data();
        // These nulls on the third component feed the NULL check at the end of this test.
        data["components"]![2]!["asset_subtype"] = null;
        data["components"]![2]!["condition"] = null;
        stubs.Serve(data);
        // Remembers how many output lines exist, so that only status lines printed by this run are
        // inspected.
        int output = stubs.OutputCount;
        Sync("databasetype=sql server");

        Assert.Equal(7, stubs.Count("dbo.cache_inbound", "shape IS NOT NULL"));
        // Components split by geometry type: 4 points, 1 line and 2 areas, which adds up to the 7
        // rows checked above.
        Assert.Equal(new long[] { 4, 1, 2 }, new[] { "pt", "ln", "ar" }.Select(g => stubs.Count($"dbo.cache_inbound_{g}_vw")));
        Assert.Equal(new long[] { 3, 1, 2 }, new[] { "pt", "ln", "ar" }.Select(g => stubs.Count($"dbo.cache_inbound_asset_{g}_vw")));
        Assert.Equal(1, stubs.Count("dbo.cache_inbound_pt_vw", "component_record_id = $1 AND ST_Z(shape) = 12.5", "c2"));
        // The lookup table holds one row per component per search attribute, so 7 components times
        // 4 gives 28. With one search attribute, AttributeSettingsChooseColumnsAndLookup expects
        // 7.
        Assert.Equal(7 * 4, stubs.Count("dbo.cache_lookup_for_search"));
        Assert.Equal(1, stubs.Count("dbo.cache_metadata"));
        Assert.Contains(stubs.OutputSince(output), line => line.StartsWith("status: {\"tool\":\"beltetec\"") && line.Contains("\"assets_fetched\":\"7\""));

        // data_type: int and numeric values unquoted, text quoted, date as a time with offset
        Assert.Equal("integer numeric text timestamp with time zone", stubs.Scalar<string>(
            "SELECT string_agg(data_type, ' ' ORDER BY array_position($1, column_name::text)) FROM information_schema.columns WHERE table_schema = $2 AND table_name = $3 AND column_name = ANY($1)",
            new[] { "component_id", "condition", "asset_description", "record_date" }, "dbo", "cache_inbound"));
        // DateTime.Parse turns the Z time into local time, and ToUniversalTime gives it
        // DateTimeKind.Utc, which Npgsql needs before it binds a value to a timestamp with time
        // zone column.
        Assert.Equal(1, stubs.Count("dbo.cache_inbound", "component_id = 1001 AND condition = 3.5 AND asset_description = $1 AND record_date = $2",
            "Pit at Main St", DateTime.Parse("2025-03-01T00:00:00Z").ToUniversalTime()));
        // a null text or number is written as NULL
        Assert.Equal(1, stubs.Count("dbo.cache_inbound", "component_record_id = $1 AND asset_subtype IS NULL AND condition IS NULL", "c3"));
    }

    // The next run asks only for what changed: changed components are replaced, deleted ones removed, the rest stay.
    [Fact]
    public void IncrementalSyncReplacesChangedAndRemovesDeleted()
    {
        // The first run fills the tables and writes a cache_metadata row. The second run must then
        // send only what changed.
        Sync();
        var data = StandIns.Data();
        // A modified time of now is later than the first run, so the incremental query returns c1
        // and the deletion of c4.
        var now = DateTimeOffset.UtcNow.ToString("o");
        data["components"]![0]!["asset_description"] = "Pit at High St";
        data["components"]![0]!["modified"] = now;
        data["deleted"]!.AsArray().Add(new JsonObject { ["component_record_id"] = "c4", ["modified"] = now });
        stubs.Serve(data);

        var run = Sync();

        Assert.Contains("Total Components to Insert/Update: 1. Total Components to Delete: 1", run.Console);
        // 7 rows minus the deleted c4 gives 6. c1 is replaced in place, not added a second time.
        Assert.Equal(6, stubs.Count("dbo.cache_inbound"));
        Assert.Equal(1, stubs.Count("dbo.cache_inbound", "component_record_id = $1 AND asset_description = $2", "c1", "Pit at High St"));
        Assert.Equal(0, stubs.Count("dbo.cache_inbound_ar_vw", "component_record_id = $1", "c4"));
        Assert.Equal(6 * 4, stubs.Count("dbo.cache_lookup_for_search"));
        Assert.Equal(1, stubs.Count("dbo.cache_lookup_for_search", "description = $1", "Pit at High St"));
        // One cache_metadata row per run, so two runs give 2.
        Assert.Equal(2, stubs.Count("dbo.cache_metadata"));
    }

    /// <summary>
    /// The new field goes into the attributes map, the schema list and every component, so the API
    /// serves it as a real column with a value on all 7 rows.
    /// </summary>
    static JsonObject WithNewAttribute(JsonObject data)
    {
        data["attributes"]!["owner"] = "text";
        data["schema"]!.AsArray().Add("owner");
        foreach (var component in data["components"]!.AsArray()) component!["owner"] = "Council";
        return data;
    }

    // A field that cache_inbound lacks makes the run reload everything, the new column filled.
    [Fact]
    public void NewAttributeReloadsEverything()
    {
        Sync();
        stubs.Serve(WithNewAttribute(StandIns.Data()));

        var run = Sync();

        Assert.Contains("New field of owner detected", run.Console);
        // All 7 rows carrying the new value shows a full reload, not just the changed rows.
        Assert.Equal(7, stubs.Count("dbo.cache_inbound", "owner = $1", "Council"));
        Assert.Equal(3, stubs.Count("dbo.cache_inbound_asset_pt_vw"));
    }

    // Local mode reads api/*.json, as downloaded from the API page by page, into the same tables and views; no cache_metadata, no status post.
    // A row with no fields is skipped.
    // Each local run is a fresh load: a second one, with a new field, drops the views and the table and remakes them.
    [Fact]
    public void LocalModeLoadsTheApiFolder()
    {
        // Builds the api folder the way local mode expects it: schema.json plus components0.json,
        // components1.json and so on, fetched page by page with 4 rows per page and deletions
        // included.
        void Download(JsonObject data, string dir)
        {
            stubs.Serve(data);
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", StandIns.Key);
            string api = $"http://127.0.0.1:{StandIns.ApiPort}/api/v1";
            var fields = string.Join(",", data["attributes"]!.AsObject().Select(a => a.Key));
            Directory.CreateDirectory(Path.Combine(dir, "api"));
            File.WriteAllText(Path.Combine(dir, "api", "schema.json"), client.GetStringAsync(api + "/integrations/schema").Result);
            int page = 0;
            // The cursor starts at "0", and the loop stops once the API answers with an empty
            // cursor.
            for (string cursor = "0"; cursor != ""; page++)
            {
                var json = JsonNode.Parse(client.GetStringAsync($"{api}/query?f={fields}&limit=4&d=true&cursor={cursor}").Result)!;
                cursor = (string)json["cursor"]!;
                // The last page gets an extra empty row, which produces the " as has no fields"
                // skip checked below.
                if (cursor == "") json["rows"]!.AsArray().Add(new JsonArray());
                File.WriteAllText(Path.Combine(dir, "api", $"components{page}.json"), json.ToJsonString());
            }
        }
        // api_url points at port 1 on the loopback, so the run can only succeed by reading the
        // files written by Download.
        string config = stubs.Config("mode=local", "api_url=http://127.0.0.1:1/api/v1");
        int output = stubs.OutputCount;

        var run = Harness.RunProgram(config, dir => Download(StandIns.Data(), dir));
        Assert.Contains("Finished processing.", run.Console);
        Assert.Contains(" as has no fields", run.Console);
        Assert.Equal(7, stubs.Count("dbo.cache_inbound", "shape IS NOT NULL"));
        Assert.Equal(2, stubs.Count("dbo.cache_inbound_asset_ar_vw"));
        // Local mode creates no cache_metadata table, so pg_tables has no entry for it.
        Assert.Equal(0, stubs.Count("pg_tables", "schemaname = $1 AND tablename = $2", "dbo", "cache_metadata"));

        // The second run sees the new owner field. The assertions after it show the table and the
        // views were rebuilt: owner is filled on all 7 rows and the point view has 4 rows again.
        run = Harness.RunProgram(config, dir => Download(WithNewAttribute(StandIns.Data()), dir));
        Assert.DoesNotContain("ERROR", run.Console);
        Assert.Equal(7, stubs.Count("dbo.cache_inbound", "owner = $1", "Council"));
        Assert.Equal(4, stubs.Count("dbo.cache_inbound_pt_vw"));
        Assert.DoesNotContain(stubs.OutputSince(output), line => line.StartsWith("status: "));
    }

    // mode=encrypt prints the encrypted key, and that key, put in apikey, is accepted by the API.
    [Fact]
    public void EncryptedKeyIsAcceptedByTheApi()
    {
        // apikey= clears the configured key, so only apikey_unencrypted carries the key in this
        // run.
        var run = Harness.RunProgram(stubs.Config("mode=encrypt", "apikey_unencrypted=" + StandIns.Key, "apikey="));
        // Trimming removes trailing carriage returns, so the label line can be found by exact
        // match.
        var lines = run.Console.Split('\n').Select(l => l.Trim()).ToList();
        // The key is on the line after the label. The INFO and tab prefix is cut off to leave only
        // the key.
        string key = lines[lines.IndexOf("INFO\tEncrypted apikey is:") + 1]["INFO\t".Length..];
        Assert.NotEqual(StandIns.Key, key);

        // Getting all 7 rows shows the API accepted the key after the program decrypted it.
        Sync("apikey=" + key);
        Assert.Equal(7, stubs.Count("dbo.cache_inbound"));
    }

    // A newer version at the version URL is downloaded and BelteTec_Update.exe / .bat written beside the exe.
    [Fact]
    public void NewerVersionIsDownloadedBesideTheExe()
    {
        stubs.SetVersion("1.008");
        // The test compares the downloaded file byte for byte with this array, which is served as
        // sync.exe at update_url.
        var update = new byte[] { 77, 90, 1, 2, 3, 4, 5, 6 };
        File.WriteAllBytes(Path.Combine(stubs.FilesDir, "sync.exe"), update);

        // Clears update_mode, which StandIns.Config sets to false, and also clears database_host.
        var run = Harness.RunProgram(stubs.Config("update_mode=", "database_host="));

        Assert.Contains("Update for version 1.008 found.", run.Console);
        Assert.Equal(update, File.ReadAllBytes(run.File("BelteTec_Update.exe")));
        Assert.Contains("MOVE", File.ReadAllText(run.File("BelteTec_Update.bat")));
        Assert.Contains("WARNING\tSkipping update as couldn't run the update.bat", run.Console);
    }

    [Theory]
    [InlineData("debug_mode=true", "Skipping update. Application is up-to-date")]
    [InlineData("update_version_url=http://127.0.0.1:1/version.txt", "WARNING\tCouldn't check for the latest version")]
    [InlineData("update_mode=false", "Skipping update. update_mode is set to false")]
    public void UpdateCheckBranches(string setting, string expected)
    {
        var run = Harness.RunProgram(stubs.Config("database_host=", "update_mode=", setting));
        Assert.Contains(expected, run.Console);
        // None of these branches downloads anything, so no update exe appears.
        Assert.False(File.Exists(run.File("BelteTec_Update.exe")));
    }

    // Each mistake the code checks for ends the run with its own ERROR line, in the console and in BelteTec.log.
    [Theory]
    [InlineData("apikey=", "No apikey detected in the config.")]
    [InlineData("database_host=", "No database_host detected in the config.")]
    [InlineData("database_name=", "No database_name detected in the config.")]
    [InlineData("databasetype=oracle", "Unsupported database type specified.")]
    [InlineData("database_password=wrong", "Couldn't establish a connection to the database")]
    [InlineData("apikey_unencrypted=wrong-key", "API call was invalid. ", "(401)")]
    [InlineData("api_attributes=component_record_id,shape_wkt,shape_projection,no_such_attribute", "API call was invalid. ", "(400)")]
    public void MistakesEndWithTheirError(string setting, string error, string reason = "")
    {
        // Each case overrides a single default. A case with no reason passes the empty string,
        // which Assert.Contains always finds, so only the error line and the failure line are
        // checked for it.
        var run = Harness.RunProgram(stubs.Config(setting));
        Assert.Contains("ERROR\t" + error, run.Console);
        Assert.Contains("ERROR\t" + error, run.Log);
        Assert.Contains(reason, run.Console);
        Assert.Contains("Failure occurred.", run.Console);
    }

    [Fact]
    public void NoConfigFileEndsWithItsError()
    {
        // With no config there is nothing to tell the program where to write, so only BelteTec.log
        // is checked for the error.
        var run = Harness.RunProgram(null);
        Assert.Contains("ERROR\tA config.ini file is expected to exist in the same directory", run.Log);
    }

    // Paging: more than 200 components come in pages, the cursor followed to the last.
    [Fact]
    public void PagingFollowsTheCursor()
    {
        var data = StandIns.Data();
        var components = data["components"]!.AsArray();
        var first = components[0]!;
        components.Clear();
        // 450 copies of the first component, each with its own component and asset record id. At
        // 200 per page that is pages of 200, 200 and 50.
        for (int i = 0; i < 450; i++)
        {
            var component = first.DeepClone();
            component["component_record_id"] = "p" + i;
            component["asset_record_id"] = "pa" + i;
            components.Add(component);
        }
        stubs.Serve(data);

        Sync();

        Assert.Equal(450, stubs.Count("dbo.cache_inbound"));
        Assert.Equal(450, stubs.Count("dbo.cache_inbound_asset_pt_vw"));
    }

    // api_attributes chooses the columns (the API's extra attributes added), search_attributes the lookup rows.
    [Fact]
    public void AttributeSettingsChooseColumnsAndLookup()
    {
        Sync("api_attributes=component_record_id,asset_record_id,asset_id,status,shape_wkt,shape_projection,asset_class,asset_type,asset_subtype,asset_group,asset_description",
             "search_attributes=asset_description");

        string columns = stubs.Scalar<string>("SELECT string_agg(column_name, ',' ORDER BY ordinal_position) FROM information_schema.columns WHERE table_schema = $1 AND table_name = $2", "dbo", "cache_inbound");
        // id comes first, then the requested attributes in their given order, then the attributes
        // the API adds: record_date, component_description, condition and shape.
        Assert.Equal("id,component_record_id,asset_record_id,asset_id,status,shape_wkt,shape_projection,asset_class,asset_type,asset_subtype,asset_group,asset_description,record_date,component_description,condition,shape", columns);
        Assert.Equal(7, stubs.Count("dbo.cache_lookup_for_search"));
        Assert.Equal(1, stubs.Count("dbo.cache_lookup_for_search", "mapkey = $1 AND description = $2", "c4", "Smith Reserve"));
    }
}
