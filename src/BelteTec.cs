/*
 * Synchronises component records from a remote HTTP API into SQL Server tables, using key=value
 * settings from config.ini. Main reads the config, may download and install a newer build of
 * itself, resolves the API key, tests the database connection and asks the API for the attribute
 * list, then hands over to FetchAndProcessData. That method pages through the API, or through
 * local JSON files, using the mutually recursive GetData and ReadJson, which fill the shared
 * static lists fieldHeaders, assets and assetsToDelete. It then rebuilds or updates
 * dbo.cache_inbound with its geometry column, indexes, views and a search lookup table. Finalise
 * records the run in dbo.cache_metadata so the next run asks only for newer changes, and ends the
 * process; every error-level message also goes through Finalise and ends the run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace BelteTec
{
    /// <summary>
    /// All state is static and the methods call each other in a fixed order, so there is one sync
    /// per process; Main drives everything and Finalise ends the process with Environment.Exit.
    /// </summary>
    class BelteTec
    {
        // Program version, used to compare against updateVersionUrl (expected to be a hosted version of this string only) to determine whether a newer version exists
        public const string version = "1.007";
        /// <summary>
        /// Its UTF-8 bytes are hashed with MD5 to make both the AES key and IV in EncryptString and
        /// DecryptToString, so changing it makes every stored encrypted apikey undecryptable.
        /// </summary>
        private const string encryptSecret = "ENCRYPTION_SECRET_PLACEHOLDER";
        /// <summary>
        /// Set only by a debug_mode=true line; when set, debug messages also reach the console and
        /// Finalise waits for Enter instead of sleeping.
        /// </summary>
        public static bool debugMode = false;
        /// <summary>
        /// Holds every config.ini key that ReadConfig doesn't copy into its own static field, with
        /// keys lowercased and trimmed, for example apikey, mode, update_mode and the database_*
        /// settings.
        /// </summary>
        private static Dictionary<string, string> config = new Dictionary<string, string>();
        /// <summary>
        /// Filled from apikey_unencrypted in config.ini or by decrypting apikey in Main, and sent
        /// as the Bearer token on every API request.
        /// </summary>
        private static string apikeyUnencrypted = null;
        /// <summary>
        /// Comma-separated list sent as the f parameter of each query; api_attributes in config.ini
        /// replaces it and a schema response from ReadJson appends to it.
        /// </summary>
        public static string apiAttributes = "component_record_id,asset_record_id,component_id,asset_id,status,shape_wkt,shape_projection,asset_class,asset_type,asset_subtype,asset_group,component_group,asset_description";
        /// <summary>
        /// Replaced by api_url from config.ini; GetData and GetDesiredAttributes trim spaces and
        /// trailing slashes before appending their paths.
        /// </summary>
        public static string apiUrl = "https://api.registry-service.example/api/v1";
        /// <summary>
        /// Page size sent as limit on each query; when a page carries a cursor, ReadJson asks for
        /// the next page.
        /// </summary>
        public const int apiLimit = 200;
        /// <summary>
        /// MinValue means a full load: it is sent as modTime so every record comes back, and it
        /// makes FetchAndProcessData drop and recreate cache_inbound and Finalise recreate
        /// cache_metadata.
        /// </summary>
        public static DateTimeOffset apiLastProcessed = DateTimeOffset.MinValue;
        /// <summary>
        /// One dictionary per column, with keys such as name and data_type; the list order fixes
        /// the column order in CREATE TABLE and the order in which ReadJson assigns row values.
        /// </summary>
        public static List<Dictionary<string, string>> fieldHeaders;
        /// <summary>
        /// One dictionary per row, keyed by header name; ReadJson fills them and
        /// FetchAndProcessData turns each into an INSERT.
        /// </summary>
        public static List<Dictionary<string, string>> assets;
        /// <summary>
        /// Component ids listed under deleted_components in API responses, kept without duplicates
        /// by ReadJson.
        /// </summary>
        public static List<string> assetsToDelete;
        /// <summary>
        /// Incremented once for each API page or local file that is read.
        /// </summary>
        private static int apiIndex = 0;

        /// <summary>
        /// Only "msql" is accepted; Main rejects any other databasetype, and FetchAndProcessData's
        /// type mapping logs an error for anything else.
        /// </summary>
        public static string databaseType = "msql";
        /// <summary>
        /// Empty until MSQLDatabaseConnect builds it; every later read and update opens its own
        /// connection with it.
        /// </summary>
        private static string connectionString = "";

        /// <summary>
        /// Header names whose values are copied into dbo.cache_lookup_for_search as descriptions;
        /// search_attributes in config.ini replaces it.
        /// </summary>
        public static string searchAttributes = "component_record_id,asset_record_id,asset_description,component_description";
        /// <summary>
        /// Both update addresses can be replaced by update_version_url and update_url in config.ini
        /// before the update check runs.
        /// </summary>
        private static string updateVersionUrl = "https://downloads.sync-updates.example/current/version.txt";
        private static string updateUrl = "https://downloads.sync-updates.example/current/sync.exe";

        /// <summary>
        /// Runs the steps in order: config, self-update, key handling, validation, connection test,
        /// attribute discovery, then the sync. Each failed precondition is logged at error level,
        /// and that ends the process inside LogMessage rather than returning here.
        /// </summary>
        static void Main(string[] args)
        {
            // This runs before ReadConfig, so debugMode is still false and only the log files and
            // console get the default handling.
            LogMessage("Starting new session using version " + version, "info");

            // Read config.ini
            ReadConfig();

            //Check for updates.
            if (!config.ContainsKey("update_mode") || config["update_mode"] != "false")
            {
                LogMessage("Checking for later version.", "info");
                // update_mode=false is the only value that skips this block. The blocking .Result
                // calls wrap network failures in AggregateException, and a non-success status
                // leaves content empty, so the code falls through to the warning branch.
                var client = new HttpClient();
                string content = "";
                try
                {
                    var result = client.GetAsync(updateVersionUrl).Result;
                    if (result.IsSuccessStatusCode)
                    {
                        content = result.Content.ReadAsStringAsync().Result;
                    }
                }
                catch (AggregateException e)
                {
                    LogMessage("Couldn't check for the latest version of this software. Please apply updates manually or fix the problem. Error: " + e.Message, "warning");
                }
                // The body is taken as a version only when it is 1 to 9 characters long and
                // differs exactly from version. For example "1.008" triggers a download, "1.007"
                // is up to date, and an empty body or a long HTML error page logs a warning and
                // the run goes on.
                if (content != null && content.Length < 10 && content != version && content.Length > 0)
                {
                    LogMessage("Update for version "+ content + " found. Attempting to download update.", "info");
                    // DownloadFromWebAsBytes returns null on failure, so the check below also
                    // covers network errors; UpdateSelf exits the process only if the update
                    // script starts.
                    byte[] buffer = DownloadFromWebAsBytes(updateUrl);
                    if (buffer != null && buffer.Length > 2)
                    {
                        UpdateSelf(buffer);
                    }
                    else
                    {
                        LogMessage("Skipping update due to a issue with the update itself. If this error persists for more than a month please contact Brightwater Software.", "warning");
                    }
                }
                else if (content == version)
                {
                    LogMessage("Skipping update. Application is up-to-date", "info");
                }
                else
                {
                    LogMessage("Skipping update. Latest version number couldn't be obtained. Is reporting as: "+ content + " from " + updateVersionUrl, "warning");
                }
            } else
            {
                LogMessage("Skipping update. update_mode is set to false in the config. Please contact support@brightwater.example to manually update this application.", "info");
            }
            // If we're in encrypt mode print an encrypted version of the apikey for generating an encrypted apikey.
            if (config.ContainsKey("mode") && apikeyUnencrypted != null && config["mode"].ToLower() == "encrypt")
            {
                // Encrypt mode only prints the encrypted form of apikey_unencrypted and waits for
                // Enter, then returns without touching the database; the printed text is what
                // belongs in apikey=.
                LogMessage("Encrypted apikey is:", "info");
                LogMessage(EncryptString(apikeyUnencrypted), "info");
                Console.ReadLine();
                return;
            }
            else if (config.ContainsKey("mode") && config["mode"].ToLower() == "encrypt")
            {
                // Reaching here means mode=encrypt without apikey_unencrypted; the error ends the
                // run.
                LogMessage("Encrypt mode. Please supply an apikey_unencrypted parameter in the config.ini or turn off encrypt mode in the config.ini (e.g. by putting a # before mode=encrypt).", "error");
            }

            // apikey_unencrypted takes precedence: when present, apikey is never decrypted, even
            // if both are set.
            if (apikeyUnencrypted != null)
            {
                LogMessage("Skipping decryption as unencrypted apikey detected.", "info");
            }
            else if (!config.ContainsKey("apikey"))
            {
                LogMessage("No apikey detected in the config. Please add a row that looks like apikey=value_supplied_by_developers into the config.ini and retry.", "error");
            }
            else {
                // A value that fails to decrypt makes DecryptToString log an error, and that ends
                // the run.
                apikeyUnencrypted = DecryptToString(config["apikey"]);
            }

            // validation
            if (!config.ContainsKey("database_host"))
            {
                // Either missing setting ends the run here; MSQLDatabaseConnect repeats the same
                // checks when it reads them.
                LogMessage("No database_host detected in the config. Please add a row that looks like database_host=servername into the config.ini and retry. database_host is the exact Server name needed to be entered into SQL Server Management Studio. It can optionally contain \\sqlexpress and optionally contain the number but is usually just the server name.", "error");
            }
            if (!config.ContainsKey("database_name"))
            {
                LogMessage("No database_name detected in the config. Please add a row that looks like database_name=database into the config.ini and retry. database_name is the database name to be writing data to.", "error");
            }

            // pull in database type
            if (config.ContainsKey("databasetype"))
            {
                // The comparison is case-sensitive, so only the three exact spellings select SQL
                // Server; any other value ends the run.
                string tempVal = config["databasetype"];
                if (tempVal == "sql server" || tempVal == "sql_server" || tempVal == "msql")
                {
                    databaseType = "msql";
                }
                else
                {
                    LogMessage("Unsupported database type specified. Update the config.ini with one of th supported database types of: msql", "error");
                }
            }

            // connect to the database
            MSQLDatabaseConnect();

            // Get the desired attributes.
            GetDesiredAttributes();
            // GetDesiredAttributes has already run, so apiAttributes may now include schema
            // attributes appended from the API; GetData builds its query from this value.
            LogMessage("Desired attributes of components to download are: " + apiAttributes,"debug");

            // Process data below as json from the Normevex API:
            FetchAndProcessData();
        }

        /// <summary>
        /// Does one full sync pass. It reads the last processed time, fetches every page into the
        /// static lists, checks the headers, then creates or fills cache_inbound and rebuilds the
        /// geometry, indexes, views and lookup table before calling Finalise. reload is true only
        /// when it calls itself after finding a new column, and that forces a full reload.
        /// </summary>
        private static void FetchAndProcessData(bool reload = false)
        {
            // The lists are recreated on every call because the reload recursion calls this method
            // again after the first pass has already filled them.
            assets = new List<Dictionary<string, string>>();
            fieldHeaders = new List<Dictionary<string, string>>();
            assetsToDelete = new List<string>();

            // MAX always yields one row, so MSQLDatabaseRead doesn't treat it as empty. If the
            // table is missing, the read fails quietly and returns an empty list, and indexing it
            // below throws into the catch.
            var tempData = MSQLDatabaseRead("select max(last_processed) as last_processed from dbo.cache_metadata",false);
            try
            {
                // A NULL maximum comes back as an empty string, because DBNull converts to "", so
                // an existing but empty cache_metadata also makes Parse throw and lands in the
                // catch with apiLastProcessed still at MinValue.
                apiLastProcessed = DateTimeOffset.Parse(tempData[0]["last_processed"]);
                if (apiLastProcessed == DateTimeOffset.MinValue)
                {
                    LogMessage("No prior data detected. If this is false, ensure that there is a last_processed field in dbo.cache_metadata.","info");
                }
                else
                {
                    LogMessage("Last processed date of " + apiLastProcessed + " detected.", "info");
                }
                    
            }
            catch
            {
                LogMessage("No prior data detected. If this is false, ensure that there is a last_processed field in dbo.cache_metadata.", "info");
            }

            // errorOnFailure is false, so a failed existence check only returns false, and that
            // also forces the full reload below.
            bool obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound","table", false);
            // Check if inbound cache exists, if not (or a reload is forced) reset last processed date to ensure we have fresh data.
            if (! obj_exists || reload)
            {
                LogMessage("dbo.cache_inbound not detected but last_processed value detected. Resetting last_processed value.","info");
                // Resetting to MinValue makes GetData send the earliest possible modTime, so the
                // API returns every record and the table is rebuilt from scratch.
                apiLastProcessed = DateTimeOffset.MinValue;
            }


            // recursive function below.
            GetData();

            // Push data into SQL below

            // iterate through all the data and delete assets matching that id
            try
            {
                // Loops over a copy so that assets.Remove doesn't change the list being
                // enumerated. Any exception, such as an asset without component_record_id, is
                // swallowed and ends the pass with the rest of the assets kept.
                foreach (Dictionary<string, string> asset in new List<Dictionary<string, string>>(assets))
                {
                    foreach (string assetDeleteId in assetsToDelete)
                    {
                        if (asset["component_record_id"] == assetDeleteId)
                        {
                            assets.Remove(asset);
                        }
                    }
                }
            }
            catch
            {
            }

            LogMessage("Total Components to Insert/Update: " + assets.Count + ". Total Components to Delete: " + assetsToDelete.Count, "info");
            // Checked again after fetching; the value controls the new-column check, the drop on a
            // fresh load and the CREATE TABLE below.
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound", "table", false);
            // make sure something is returned for header
            if (fieldHeaders.Count == 0 && assets.Count > 0)
            {
                LogMessage("No headers detected in api. Cannot continue.", "error");
            }
            // Check whether we have thee minimum required data (e.g. shape_wkt/geometry, shape_projection/epsg,component_record_id/id)
            bool has_projection_field = false;
            bool has_geometry_field = false;
            bool has_id_field = false;
            // Each header is logged at debug level and tested against the required names in an
            // else-if chain, so one header can set at most one of the three flags.
            for (int i = 0; i < fieldHeaders.Count; i++)
            {
                string fields = "Headers[" + i + "] has ";
                foreach (string key in fieldHeaders[i].Keys)
                {
                    fields += key + ":" + fieldHeaders[i][key] + ",";
                }
                LogMessage(fields,"debug");
                // ContainsValue looks at all values of the header, so a header whose name is
                // shape_projection matches here whatever its other keys hold.
                if (fieldHeaders[i].ContainsValue("shape_projection"))
                {
                    has_projection_field = true;
                }
                else if (fieldHeaders[i].ContainsValue("shape_wkt"))
                {
                    has_geometry_field = true;
                }
                else if (fieldHeaders[i].ContainsValue("component_record_id"))
                {
                    has_id_field = true;
                }
                // Need to force remake if new field created. A fresh load remakes the table anyway.
                if (obj_exists && apiLastProcessed != DateTimeOffset.MinValue)
                {
                    // Only on an incremental run against an existing table: each header name is
                    // looked up in sys.columns, and a count of "0" means the API has added a
                    // column that cache_inbound lacks.
                    tempData = MSQLDatabaseRead("SELECT count(*) as obj_exists FROM sys.columns\r\n  WHERE Name = N'" + EscapeSqlString(fieldHeaders[i]["name"]) + "' AND Object_ID = Object_ID(N'dbo.cache_inbound')", true);
                    if (tempData.Count > 0 && tempData[0].ContainsKey("obj_exists") && tempData[0]["obj_exists"] == "0")
                    {
                        LogMessage("New field of " + fieldHeaders[i]["name"] + " detected. Need to fetch all data so that this new field is fully populated.", "info");
                        // The nested call resets the lists, forces a full fetch through reload,
                        // and then drops and recreates the table with the new column. The return
                        // stops this call from going on with lists the nested call has replaced.
                        FetchAndProcessData(true);
                        return;
                    }
                }
            }
            
            // If there's no new assets and nothing to delete. Quit. There could be errors below due to cache_inbound attempting to be dropped and therefore fail.
            if (assetsToDelete.Count == 0 && assets.Count == 0)
            {
                // Finalise still writes a new cache_metadata row on this path, so the next run
                // asks only for changes made after this one.
                LogMessage("No assets detected in api. Possibly no new assets. If there are new assets after the last processed date of " + apiLastProcessed.ToString() + " then there could be an api error.","info");
                Finalise();
                return;
            }

            // check for valid data below before deleting first table.
            if (!has_projection_field || !has_geometry_field)
            {
                // This error ends the run before anything is dropped, so the existing
                // cache_inbound stays as it was. Only projection and geometry are required; the id
                // flag is just reported.
                LogMessage("API didn't return all expected fields. shape_wkt (geometry) detected: " + has_geometry_field + "; shape_projection (epsg/srid) detected: " + has_projection_field + "; component_record_id (id) detected: " + has_id_field + ". Cannot continue.", "error");
            }

            // Start with a fresh database if it's a fresh load
            if (apiLastProcessed == DateTimeOffset.MinValue && obj_exists)
            {
                // The point, line and area views are created WITH SCHEMABINDING, and SQL Server
                // refuses to drop a table that schema-bound views reference, so each view must go
                // before the DROP TABLE at the end of this block.
                LogMessage("Dropping existing cache_inbound views", "info");
                obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_pt_vw", "view", false);
                if (obj_exists)
                {
                    MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_pt_vw", true);
                }
                obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_ln_vw", "view", false);
                if (obj_exists)
                {
                    MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_ln_vw", true);
                }
                obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_ar_vw", "view", false);
                if (obj_exists)
                {
                    MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_ar_vw", true);
                }
                obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_asset_pt_vw", "view", false);
                if (obj_exists)
                {
                    MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_asset_pt_vw", true);
                }
                obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_asset_ln_vw", "view", false);
                if (obj_exists)
                {
                    MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_asset_ln_vw", true);
                }
                obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_asset_ar_vw", "view", false);
                if (obj_exists)
                {
                    MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_asset_ar_vw", true);
                }
                // errorOnFailure is true, so failing to drop the old table ends the run rather
                // than creating a table on top of it.
                MSQLDatabaseUpdate("DROP TABLE dbo.cache_inbound", true);
            }

            // Create the statements for inserting data.
            string initialInsertStatement = "CREATE TABLE dbo.cache_inbound ([id] [int] IDENTITY(1,1) NOT NULL,";
            string subsequentInsertStatement = "INSERT INTO dbo.cache_inbound (";
            // Iterate through the headers to create or alter the table (or drop and recreate)

            for (int i = 0; i < fieldHeaders.Count; i++)
            {
                // A header without data_type is treated as text, which the mapping below turns
                // into varchar(max).
                string data_type = "text";
                if(fieldHeaders[i].ContainsKey("data_type"))
                {
                    data_type = fieldHeaders[i]["data_type"];
                } else
                {
                    LogMessage("Setting default data type of text to header " + i,"debug");
                }
                // Ensure database column values are allowed otherwise add at least default data types.
                switch (databaseType)
                {
                    case "msql":
                        // Maps API type names to SQL Server column types: int, bit, image,
                        // uniqueidentifier and float pass through, text becomes varchar(max),
                        // numeric becomes numeric(25,20) and date becomes datetimeoffset.
                        switch (data_type)
                        {
                            case "int":
                            case "bit":
                            case "image":
                            case "uniqueidentifier":
                            case "float":
                                break;
                            case "text":
                                data_type = "varchar(max)";
                                break;
                            case "numeric":
                                data_type = "numeric(25,20)";                        
                                break;
                            case "date":
                                data_type = "datetimeoffset";
                                break;
                            default:
                                // Sized types are kept when they carry both brackets: "text(50)"
                                // becomes varchar(50) and "numeric(10,2)" is kept. Anything else,
                                // such as "nvarchar(20)" or "numeric(10", falls back to
                                // varchar(max).
                                if (data_type.StartsWith("text") | data_type.StartsWith("numeric"))
                                {
                                    if (data_type.Contains("(") && data_type.Contains(")"))
                                    {
                                        data_type = data_type.Replace("text", "varchar");
                                        break;
                                    }
                                }
                                LogMessage("Setting default data type of varchar(max) to invalid supplied data_type of " + data_type, "debug");
                                data_type = "varchar(max)";
                                break;
                        }
                        break;
                    default:
                        LogMessage("Unexpected database type of " + databaseType + ". Column data types for this database type are unsupported. Please contact Normevex.", "error");
                        break;
                }


                // append the header to the statement
                if (fieldHeaders[i].ContainsKey("name"))
                {
                    // Only named headers become columns; the name is bracketed in CREATE TABLE but
                    // listed bare in the INSERT column list.
                    initialInsertStatement += "[" + fieldHeaders[i]["name"] + "] " + data_type + ", ";
                    subsequentInsertStatement += fieldHeaders[i]["name"] + ",";
                }
                else
                {
                    LogMessage("Skipping header " + i + " as it doesn't contain a name value.","debug");
                }
                
            }
            // With headers component_record_id and status, the insert prefix becomes "INSERT INTO
            // dbo.cache_inbound (component_record_id,status) ", and each asset's VALUES clause is
            // appended to it later.
            initialInsertStatement = initialInsertStatement.TrimEnd(',') + ") ON [PRIMARY]";
            subsequentInsertStatement = subsequentInsertStatement.TrimEnd(',') + ") ";
            // create cache table if doesn't exist
            if (apiLastProcessed == DateTimeOffset.MinValue || ! obj_exists)
            {
                LogMessage("Creating dbo.cache_inbound", "info");
                // Runs on a fresh load, where the table has just been dropped, or when it doesn't
                // exist yet; an incremental run keeps the existing table and its rows.
                MSQLDatabaseUpdate(initialInsertStatement, true);
                LogMessage("Reseeding dbo.cache_inbound primary key identity",  "info");
                // Resets the identity seed of the new table so that id numbering starts over
                // instead of continuing from the dropped table.
                MSQLDatabaseUpdate("DBCC CHECKIDENT('cache_inbound', RESEED, 0)", true);
            }
            // See how many are already in cache_inbound
            List<Dictionary<string, string>> countOfComponents = MSQLDatabaseRead("select COUNT(*) from dbo.cache_inbound", false);
            try
            {
                // COUNT(*) has no alias, so its column comes back unnamed and MSQLDatabaseRead
                // stores it as col0.
                LogMessage(countOfComponents[0]["col0"] + " components already in dbo.cache_inbound", "info");
            }
            catch { }


            LogMessage("Inserting " + assets.Count + " components into dbo.cache_inbound", "info");
            string valuesInsertStatement = "";
            int inserted = 0;
            // Each asset gets its own DELETE, INSERT and COUNT statements, each on a new
            // connection, so the run time grows with the number of assets.
            for (int a = 0; a < assets.Count; a++)
            {
                //Scaffold the individual insert statement's value, appending a blank entry for empty ones.
                valuesInsertStatement = "VALUES (";
                for (int i = 0; i < fieldHeaders.Count; i++)
                {
                    if (fieldHeaders[i].ContainsKey("name"))
                    {
                        // An empty dictionary, such as the one ReadJson can leave after the last
                        // row, is logged once and skipped by the continue below.
                        if (assets[a].Count > 0)
                        {
                            // The decision uses the raw API data_type, so "int" and
                            // "numeric(10,2)" count as numbers and "float" does not. A value that
                            // parses, such as "12.5" or "1e3", goes in unquoted, "N/A" is quoted
                            // as 'N/A', and null becomes NULL.
                            if (fieldHeaders[i].ContainsKey("data_type") && (fieldHeaders[i]["data_type"].StartsWith("numeric") || fieldHeaders[i]["data_type"].StartsWith("int")))
                            {
                                string numericValue = assets[a][fieldHeaders[i]["name"]];
                                decimal parsedNumber;
                                if (numericValue != null && !decimal.TryParse(numericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedNumber))
                                {
                                    numericValue = "'" + EscapeSqlString(numericValue) + "'";
                                }
                                valuesInsertStatement += (numericValue ?? "NULL") + ",";
                            }
                            else
                            {
                                // Text values have single quotes doubled and are wrapped in
                                // quotes, so O'Neil becomes 'O''Neil'; a null value becomes the
                                // SQL keyword NULL.
                                string textValue = EscapeSqlString(assets[a][fieldHeaders[i]["name"]]);
                                valuesInsertStatement += (textValue == null ? "NULL" : "'" + textValue + "'") + ",";
                            }

                        }
                        else
                        {
                            LogMessage("Skipped component " + (a + 1) + " as has no fields", "info");
                            break;
                        }

                    }
                    else
                    {
                        LogMessage("Skipped 1 component as it is missing the name in the field header", "info");
                    }

                }
                // Matches the break above: an asset with no fields never reaches the DELETE or
                // INSERT.
                if (assets[a].Count == 0)
                {
                    continue;
                }
                // Delete duplicates if matching component_record_id detected (useful if this is an incremental update)
                string component_record_id = null;
                if (assets[a].ContainsKey("component_record_id"))
                {
                    component_record_id = assets[a]["component_record_id"];
                }
                if (component_record_id != null)
                {
                    // Removes any earlier row for the same component before the insert, so an
                    // incremental run replaces changed components instead of duplicating them; a
                    // failure here is only logged at debug level.
                    MSQLDatabaseUpdate("DELETE FROM dbo.cache_inbound WHERE component_record_id = '" + EscapeSqlString(component_record_id) + "'", false);
                }

                // Execute the insert statement per asset
                valuesInsertStatement = valuesInsertStatement.TrimEnd(',') + ")";
                // errorOnFailure is true, so one rejected insert ends the whole run at this asset.
                MSQLDatabaseUpdate(subsequentInsertStatement + " " + valuesInsertStatement, true);
                inserted += 1;
                // Confirms that the row can be found by its id after the insert; a count below 1
                // is only noted in the debug log.
                List<Dictionary<string, string>> count = MSQLDatabaseRead("select COUNT(*) from dbo.cache_inbound WHERE component_record_id = '" + EscapeSqlString(component_record_id) + "'", false);
                try
                {
                    if (Convert.ToInt32(count[0]["col0"]) < 1)
                    {
                        LogMessage("Didn't insert " + component_record_id, "debug");
                    }
                }
                catch { }

            }
            // Get count of components in newly created or updated cache_inbound
            List<Dictionary<string, string>> countOfNowInserted = MSQLDatabaseRead("select COUNT(*) from dbo.cache_inbound", false);
            try
            {
                LogMessage(countOfNowInserted[0]["col0"] + " components now in dbo.cache_inbound. Note that duplicate components weren't written twice so this may be less than expected.", "info");
            }
            catch { }
            // Delete assets in json query (meaning external api has stated these components have been deleted)
            if (assetsToDelete.Count > 0)
            {
                LogMessage("Deleting " + assetsToDelete.Count + " assets that no longer exist in api","info");
                // Deletions run after the inserts, so a component that appears both in rows and in
                // deleted_components ends up absent from the table.
                foreach (string assetDelete in assetsToDelete)
                {
                    MSQLDatabaseUpdate("DELETE FROM dbo.cache_inbound WHERE component_record_id = '" + EscapeSqlString(assetDelete) + "'", true);
                    LogMessage("Deleting " + assetDelete, "info");
                }
            }

            // Create geometry column by supplying wkt and projection.
            foreach (Dictionary<string, string> fieldHeader in fieldHeaders)
            {
                // The geometry column is rebuilt for every row in the table, not only this run's
                // inserts, and only when a header named shape_wkt exists. Dropping a missing shape
                // column on the first run fails quietly into the debug log.
                if (fieldHeader["name"] == "shape_wkt")
                {
                    LogMessage("Adding shape geometry (using shape_wkt)", "info");
                    MSQLDatabaseUpdate("ALTER TABLE dbo.cache_inbound DROP COLUMN shape", false);
                    MSQLDatabaseUpdate("ALTER TABLE dbo.cache_inbound ADD shape geometry", false);
                    // ZM is removed before Z so that "POINT ZM (...)" loses both letters; removing
                    // Z first would leave "POINT M (...)". The text epsg is removed from
                    // shape_projection and the rest is used as the SRID, and MakeValid repairs
                    // invalid shapes.
                    MSQLDatabaseUpdate("UPDATE dbo.cache_inbound SET shape = geometry::STGeomFromText(''+Replace(Replace(shape_wkt,'ZM',''),'Z','')+'', Replace(shape_projection,'epsg','')).MakeValid()", false);
                }
            }
            // add primary key
            LogMessage("Adding primary key for field id", "info");
            // On incremental runs the constraint already exists, so this fails and errorOnFailure
            // false keeps it to a debug entry; the clustered key is also needed before a spatial
            // index can be created.
            MSQLDatabaseUpdate(@"ALTER TABLE [dbo].[cache_inbound]
        ADD CONSTRAINT[PK_dbo_cache_inbound] PRIMARY KEY CLUSTERED(id)",false);

            // Add a spatial index to the table (views aren't supported)
            LogMessage("Adding spatial index to table (views aren't supported)", "info");
            // STEnvelope returns a rectangle whose first point is the lower-left corner and whose
            // third point is the upper-right corner, so the min and max over all rows give the
            // bounding box of the whole table.
            tempData = MSQLDatabaseRead(@"select min(shape.STEnvelope().MakeValid().STPointN(1).STX) as minx, max(shape.STEnvelope().MakeValid().STPointN(3).STX) as maxx, min(shape.STEnvelope().MakeValid().STPointN(1).STY) as miny, max(shape.STEnvelope().MakeValid().STPointN(3).STY) as maxy from dbo.cache_inbound",false);
            if (tempData.Count < 1)
            {
                LogMessage("Extents not returned. No spatial index will be created. Create one manually if needed.", "info");
            }
            else if (!tempData[0].ContainsKey("minx"))
            {
                LogMessage("minx was not returned. No spatial index will be created. Create one manually if needed.", "info");
            }
            else if (!tempData[0].ContainsKey("miny"))
            {
                LogMessage("minx was not returned. No spatial index will be created. Create one manually if needed.", "info");
            }
            else if (!tempData[0].ContainsKey("maxx"))
            {
                LogMessage("minx was not returned. No spatial index will be created. Create one manually if needed.", "info");
            }
            else if (!tempData[0].ContainsKey("maxy"))
            {
                LogMessage("minx was not returned. No spatial index will be created. Create one manually if needed.", "info");
            }
            else
            {
                // The extents are pasted into BOUNDING_BOX as text; a failure, such as the index
                // already existing on an incremental run, only reaches the debug log.
                MSQLDatabaseUpdate(@"CREATE SPATIAL INDEX[idx_dbo_cache_inbound_shape] ON[dbo].[cache_inbound](shape) USING GEOMETRY_GRID WITH(BOUNDING_BOX = (
              " + tempData[0]["minx"] + "," + tempData[0]["miny"] + "," + tempData[0]["maxx"] + " , " + tempData[0]["maxy"] + @"), GRIDS =(LEVEL_1 = MEDIUM,LEVEL_2 = MEDIUM,LEVEL_3 = MEDIUM,LEVEL_4 = MEDIUM), CELLS_PER_OBJECT = 16, PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)", false);
            }
            LogMessage("Adding indexes to classification and component id", "info");

            // Each index keys on id and carries one column through INCLUDE, and all five tolerate
            // failure, such as the index already existing from an earlier run.
            MSQLDatabaseUpdate(@"CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_asset_class ON[dbo].[cache_inbound]
                ([id] ASC) INCLUDE( [asset_class]) 
                WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]",false);

            MSQLDatabaseUpdate(@"CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_asset_group ON[dbo].[cache_inbound]
                ([id] ASC) INCLUDE( [asset_group]) 
                WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]",false);

            MSQLDatabaseUpdate(@"CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_asset_type ON[dbo].[cache_inbound]
                ([id] ASC) INCLUDE( [asset_type]) 
                WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]",false);

            MSQLDatabaseUpdate(@"CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_asset_subtype ON[dbo].[cache_inbound]
                ([id] ASC) INCLUDE( [asset_subtype]) 
                WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]",false);

            MSQLDatabaseUpdate(@"CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_comp_id ON[dbo].[cache_inbound]
                ([id] ASC) INCLUDE( [component_record_id]) 
                WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]",false);

            // Create a point/line/area views for cache_inbound
            LogMessage("Dropping existing cache_inbound views", "info");
            // The views are dropped and recreated on every run so they pick up any column added to
            // cache_inbound since they were last built.
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_pt_vw", "view", false);
            if (obj_exists)
            {
                MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_pt_vw", true);
            }
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_ln_vw", "view", false);
            if (obj_exists)
            {
                MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_ln_vw", true);
            }
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_ar_vw", "view", false);
            if (obj_exists)
            {
                MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_ar_vw", true);
            }
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_asset_pt_vw", "view", false);
            if (obj_exists)
            {
                MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_asset_pt_vw", true);
            }
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_asset_ln_vw", "view", false);
            if (obj_exists)
            {
                MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_asset_ln_vw", true);
            }
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_inbound_asset_ar_vw", "view", false);
            if (obj_exists)
            {
                MSQLDatabaseUpdate("DROP VIEW dbo.cache_inbound_asset_ar_vw", true);
            }



            // Create views
            //exclude shape_wkt and shape_projection as they double up with shape.
            string columnString = "id, shape";
            // With headers component_record_id, shape_wkt, shape_projection and status, the list
            // becomes "id, shape,component_record_id,status"; the WKT and projection text are left
            // out because shape holds the geometry.
            for (int i = 0; i < fieldHeaders.Count; i++)
            {
                if (fieldHeaders[i].ContainsKey("name") && fieldHeaders[i]["name"] != "shape_wkt" && fieldHeaders[i]["name"] != "shape_projection")
                {
                    columnString = columnString + "," + fieldHeaders[i]["name"];
                }
            }
            // SCHEMABINDING and the two-part [dbo].[cache_inbound] name are what SQL Server needs
            // before a view can be indexed, as done for these three views below.
            string create_pt_vw = @"CREATE VIEW [dbo].[cache_inbound_pt_vw] WITH SCHEMABINDING AS
    SELECT " + columnString + " FROM [dbo].[cache_inbound] WHERE UPPER(shape.STGeometryType()) IN ('POINT','MULTIPOINT')";

            string create_ln_vw = @"CREATE VIEW [dbo].[cache_inbound_ln_vw] WITH SCHEMABINDING AS
    SELECT " + columnString + " FROM [dbo].[cache_inbound] WHERE UPPER(shape.STGeometryType()) IN ('LINESTRING','MULTILINESTRING','CIRCULARSTRING','COMPOUNDCURVE')";

            string create_ar_vw = @"CREATE VIEW [dbo].[cache_inbound_ar_vw] WITH SCHEMABINDING AS
    SELECT " + columnString + " FROM [dbo].[cache_inbound] WHERE UPPER(shape.STGeometryType()) IN ('POLYGON','MULTIPOLYGON','CURVEPOLYGON')";

            // ROW_NUMBER over asset_record_id with no real ordering keeps one arbitrary row per
            // asset. These views name record_date and the other asset columns directly, so each
            // must exist in cache_inbound.
            string create_assets_ln_vw = @"CREATE VIEW [dbo].[cache_inbound_asset_ln_vw] AS
with CTE as (
select shape,asset_record_id,record_date,status,asset_id,asset_class,asset_type,asset_subtype,asset_group,asset_description, ROW_NUMBER() OVER(PARTITION BY asset_record_id ORDER BY (SELECT NULL)) AS rn
FROM [dbo].[cache_inbound]
WHERE UPPER(shape.STGeometryType()) IN ('LINESTRING','MULTILINESTRING','CIRCULARSTRING','COMPOUNDCURVE')
)
SELECT *
FROM CTE
WHERE rn = 1";

            string create_assets_pt_vw = @"CREATE VIEW [dbo].[cache_inbound_asset_pt_vw] AS
with CTE as (
select shape,asset_record_id,record_date,status,asset_id,asset_class,asset_type,asset_subtype,asset_group,asset_description, ROW_NUMBER() OVER(PARTITION BY asset_record_id ORDER BY (SELECT NULL)) AS rn
FROM [dbo].[cache_inbound]
WHERE UPPER(shape.STGeometryType()) IN ('POINT','MULTIPOINT')
)
SELECT *
FROM CTE
WHERE rn = 1";

            string create_assets_ar_vw = @"CREATE VIEW [dbo].[cache_inbound_asset_ar_vw] AS
with CTE as (
select shape,asset_record_id,record_date,status,asset_id,asset_class,asset_type,asset_subtype,asset_group,asset_description, ROW_NUMBER() OVER(PARTITION BY asset_record_id ORDER BY (SELECT NULL)) AS rn
FROM [dbo].[cache_inbound]
WHERE UPPER(shape.STGeometryType()) IN ('POLYGON','MULTIPOLYGON','CURVEPOLYGON')
)
SELECT *
FROM CTE
WHERE rn = 1";
            LogMessage("Creating cache_inbound component views", "info");
            // All six creations use errorOnFailure true, so a view that can't be built, for
            // instance because a named column is missing, ends the run.
            MSQLDatabaseUpdate(create_pt_vw, true);
            MSQLDatabaseUpdate(create_ln_vw, true);
            MSQLDatabaseUpdate(create_ar_vw, true);

            LogMessage("Creating cache_inbound asset views", "info");
            MSQLDatabaseUpdate(create_assets_pt_vw, true);
            MSQLDatabaseUpdate(create_assets_ln_vw, true);
            MSQLDatabaseUpdate(create_assets_ar_vw, true);


            #region Non-spatial indexes
            LogMessage("Creating non-spatial indexes on cache_inbound_ar_vw", "info");
            // The first index on a view must be a unique clustered one, so each view gets its
            // clustered key on id before its nonclustered indexes; the asset views are not
            // schema-bound and get no indexes.
            MSQLDatabaseUpdate("CREATE UNIQUE CLUSTERED INDEX PK_dbo_cache_inbound_ar_vw ON dbo.cache_inbound_ar_vw(id)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ar_vw_comp_id ON dbo.cache_inbound_ar_vw([id] ASC) INCLUDE ( [component_record_id]) ", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ar_vw_asset_class ON dbo.cache_inbound_ar_vw([id] ASC) INCLUDE (asset_class)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ar_vw_asset_type ON dbo.cache_inbound_ar_vw([id] ASC) INCLUDE (asset_type)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ar_vw_asset_subtype ON dbo.cache_inbound_ar_vw([id] ASC) INCLUDE (asset_subtype)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ar_vw_asset_group ON dbo.cache_inbound_ar_vw([id] ASC) INCLUDE (asset_group)", true);

            LogMessage("Creating non-spatial indexes on cache_inbound_ln_vw", "info");
            MSQLDatabaseUpdate("CREATE UNIQUE CLUSTERED INDEX PK_dbo_cache_inbound_ln_vw ON dbo.cache_inbound_ln_vw(id)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ln_vw_comp_id ON dbo.cache_inbound_ln_vw([id] ASC) INCLUDE (component_record_id)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ln_vw_asset_class ON dbo.cache_inbound_ln_vw([id] ASC) INCLUDE (asset_class)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ar_ln_asset_type ON dbo.cache_inbound_ln_vw([id] ASC) INCLUDE (asset_type)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ln_vw_asset_subtype ON dbo.cache_inbound_ln_vw([id] ASC) INCLUDE (asset_subtype)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ln_vw_asset_group ON dbo.cache_inbound_ln_vw([id] ASC) INCLUDE (asset_group)", true);

            LogMessage("Creating non-spatial indexes on cache_inbound_pt_vw", "info");
            MSQLDatabaseUpdate("CREATE UNIQUE CLUSTERED INDEX PK_dbo_cache_inbound_pt_vw ON dbo.cache_inbound_pt_vw(id)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_pt_vw_comp_id ON dbo.cache_inbound_pt_vw([id] ASC) INCLUDE (component_record_id)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_pt_vw_asset_class ON dbo.cache_inbound_pt_vw([id] ASC) INCLUDE (asset_class)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_ar_pt_asset_type ON dbo.cache_inbound_pt_vw([id] ASC) INCLUDE (asset_type)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_pt_vw_asset_subtype ON dbo.cache_inbound_pt_vw([id] ASC) INCLUDE (asset_subtype)", true);

            MSQLDatabaseUpdate("CREATE NONCLUSTERED INDEX idx_dbo_cache_inbound_pt_vw_asset_group ON dbo.cache_inbound_pt_vw([id] ASC) INCLUDE (asset_group)", true);

            #endregion
            // Create a cache lookup table and populate it.
            LogMessage("Dropping existing cache_lookup_for_search", "info");
            // The lookup table is dropped and rebuilt on every run from the whole of
            // cache_inbound, not only from this run's changes.
            obj_exists = MSQLDatabaseCheckObject("dbo.cache_lookup_for_search", "table", false);
            if (obj_exists)
            {
                MSQLDatabaseUpdate("DROP TABLE dbo.cache_lookup_for_search", true);
            }
            LogMessage("Creating dbo.cache_lookup_for_search table",  "info");
            string create_lookup_tbl = @"CREATE TABLE [dbo].[cache_lookup_for_search](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[mapkey] [nvarchar](50) NOT NULL,
	[dbkey] [nvarchar](50) NULL,
	[description] [nvarchar](200) NOT NULL,
 CONSTRAINT [PK_cache_lookup_for_search] PRIMARY KEY CLUSTERED 
(
	[id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]";
            string index = @"CREATE NONCLUSTERED INDEX [NonClusteredIndex-cache_lookup_for_search_descr] ON [dbo].[cache_lookup_for_search] ([description] ASC)
WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]";
            MSQLDatabaseUpdate(create_lookup_tbl, true);
            MSQLDatabaseUpdate(index, true);

            // populate using the api data
            string[] search_fieldsPopulateFromTable = searchAttributes.Split(',');
            // Headers are compared with each name in searchAttributes; each match runs one INSERT
            // ... SELECT. With the default list, up to four passes each add one row per component
            // where that column is set.
            foreach (Dictionary<string, string> fieldHeader in fieldHeaders)
            {
                foreach (string srchKey in search_fieldsPopulateFromTable)
                {
                    if (fieldHeader["name"] == srchKey)
                    {
                        LogMessage("Inserting " + srchKey + " values into dbo.cache_lookup_for_search table", "info");
                        // mapkey is always component_record_id and description is the matched
                        // column, so the component_record_id pass stores the id as its own
                        // description; a failed pass is only logged at debug level.
                        MSQLDatabaseUpdate("INSERT INTO dbo.cache_lookup_for_search ([mapkey],[description]) \r\nSELECT component_record_id, " + srchKey + "  from dbo.cache_inbound where " + srchKey + " is not null and component_record_id is not null", false);
                    }
                }
            }
            // write to the database so as to prevent the next run being a full data load.
            Finalise();
        }

        /// <summary>
        /// Ends every run, successful or not. error is true only when LogMessage handles an
        /// error-level message; in that case nothing is written to the database or the API.
        /// </summary>
        private static void Finalise(bool error = false)
        {
            // mode=local skips both the metadata row and the status report, so a later online run
            // still starts from the last real API sync.
            if (!error && config.ContainsKey("mode") && config["mode"].ToLower() == "local")
            {
                LogMessage("Skipping insert to dbo.cache_metadata due to mode=local being in config.ini","debug");
            }
            else if (! error)
            {
                bool obj_exists = MSQLDatabaseCheckObject("dbo.cache_metadata", "table", false);
                // A fresh load drops and recreates cache_metadata, so only rows from this run
                // onward remain in it.
                if (obj_exists && apiLastProcessed == DateTimeOffset.MinValue)
                {
                    LogMessage("dbo.cache_metadata exists but is empty. Recreating to avoid errors.", "debug");
                    MSQLDatabaseUpdate("DROP TABLE dbo.cache_metadata", true);
                    obj_exists = false;
                }
                if (!obj_exists)
                {
                    LogMessage("Creating cache_metadata", "info");
                    MSQLDatabaseUpdate(@"CREATE TABLE [dbo].[cache_metadata](
    [id] [int] IDENTITY(1,1) NOT NULL,
    [last_processed] datetimeoffset(7) NOT NULL,
    CONSTRAINT[PK_cache_metadata] PRIMARY KEY CLUSTERED ([id] ASC ) 
    WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]", false);
                    // The default constraint lets the INSERT below write DEFAULT and get the
                    // server's current time as the new last_processed value.
                    MSQLDatabaseUpdate(@"ALTER TABLE[dbo].[cache_metadata] ADD CONSTRAINT[DF_cache_metadata_last_processed]  DEFAULT(sysdatetimeoffset()) FOR[last_processed]",true);
                }
                LogMessage("Inserting into dbo.cache_metadata", "info");
                // errorOnFailure is true, so if this insert fails the run ends as an error and the
                // next run repeats the same fetch window.
                MSQLDatabaseUpdate("INSERT INTO dbo.[cache_metadata] ([last_processed]) VALUES (DEFAULT)", true);

                // notify Normevex that we've successful completed a data sync.
                LogMessage("Notifying Normevex of successful sync.","info");
                HttpWebResponse response = null;
                string statusUrl = apiUrl + "/integrations/status";
                // The JSON is built by concatenation: start_date is the process start time and
                // end_date is now, both in UTC round-trip format, and the two counts are sent as
                // strings.
                string content = "{\"tool\":\"beltetec\",\"software\":\"intramaps\",\"start_date\":\"" + Process.GetCurrentProcess().StartTime.ToUniversalTime().ToString("o") + "\",\"end_date\":\"" + DateTime.UtcNow.ToString("o") + "\",\"assets_fetched\":\"" + assets.Count + "\",\"assets_deleted\":\"" + assetsToDelete.Count + "\"}";
                LogMessage("Posting to " + statusUrl + " with content " + content, "debug");
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(statusUrl);
                    request.Method = "POST";
                    // Uses the same Bearer key as the data requests; the status report happens
                    // only after the metadata row is written.
                    request.Headers.Add("Authorization", "Bearer " + apikeyUnencrypted);
                    request.ContentType = "application/json";

                    using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(content);
                        streamWriter.Close();
                    };
                    // GetResponse throws WebException for non-success statuses, so the catch
                    // handles those as well as network failures.
                    response = (HttpWebResponse)request.GetResponse();
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var sr = new StreamReader(stream))
                            {
                                var result = sr.ReadToEnd();
                                LogMessage("Response from API: " + result, "debug");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Logged only at debug level, so a failed report doesn't count as a failed
                    // sync.
                    LogMessage("Unable to notify Normevex of success due to error. Ignoring. Error:" + e.Message,"debug");
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }


            }
            if (error)
            {
                LogMessage("Failure occurred. Please fix the problem and retry.", "info");
            }
            else
            {
                LogMessage("Finished processing.", "info");
            }
            LogMessage("---------------------------------------------------------------------------------------------------------------","info");
            LogMessage("---------------------------------------------------------------------------------------------------------------","info");
            // Pauses so a console window stays readable: debug mode waits for Enter, otherwise it
            // waits ten seconds.
            if (debugMode)
            {
                System.Console.WriteLine("Please close this window. \n\nIf you don't want to see this window, please turn off debug_mode in the config.ini");
                Console.ReadLine();
            }
            else
            {
                Thread.Sleep(10000);
            }
            // Exits with code 0 whether the run succeeded or failed; the outcome is visible only
            // in the console and log files.
            Environment.Exit(0);
        }

        /// <summary>
        /// Fills config and the overridable static fields from config.ini next to the executable; a
        /// missing or unreadable file is logged at error level, which ends the run.
        /// </summary>
        private static void ReadConfig()
        {
            String appPath = AppDomain.CurrentDomain.BaseDirectory;
            String configPath = appPath + @"\config.ini";
            if (! File.Exists(configPath))
            {
                LogMessage("A config.ini file is expected to exist in the same directory as this executable which is detected to be at "+configPath+". File missing. Create one with key=value pairs on new lines for: apikey,database_name,database_host as a bare minimum.","error");
                return;
            }
            try
            {
                using (StreamReader sr = new StreamReader(configPath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        int firstEquals = line.IndexOf('=');
                        // Lines starting with # and lines without = are ignored.
                        if (!line.StartsWith("#") && line.Contains("="))
                        {
                            // A line such as "apikey=" with nothing after the equals sign is
                            // skipped, but "apikey= " is kept with an empty value after trimming.
                            if (line.EndsWith("=") && firstEquals+1 == line.Length)
                            {
                                continue;
                            }
                            //Support values that contain =
                            string key = line.Substring(0, firstEquals).ToLower().Trim();
                            // The line is split at the first equals sign only, so "apikey=abc=="
                            // gives key apikey and value "abc==".
                            string value = line.Substring(firstEquals+1).Trim();

                            // These keys overwrite their static fields, and a repeated one
                            // silently takes the last value; "debug_mode=false" matches none of
                            // them and goes into config.
                            if (key=="debug_mode" && value.ToLower() == "true")
                            {
                                debugMode = true;
                            }
                            else if (key=="apikey_unencrypted")
                            {
                                apikeyUnencrypted = value;
                            }
                            else if (key == "api_url")
                            {
                                apiUrl = value;
                            }
                            else if (key == "update_version_url")
                            {
                                updateVersionUrl = value;
                            }
                            else if (key == "update_url")
                            {
                                updateUrl = value;
                            }
                            else if (key == "api_attributes")
                            {
                                apiAttributes = value;
                            }
                            else if (key == "search_attributes")
                            {
                                searchAttributes = value;
                            }
                            else
                            {
                                // Dictionary.Add throws on a repeated key, and the catch below
                                // reports that as a corrupt file, which ends the run.
                                config.Add(key, value);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Also reached through the duplicate-key exception, and by then the earlier lines
                // have already been applied.
                LogMessage("A config.ini file is expected to exist in the same directory as this executable which is detected to be at " + configPath + ". File corrupt / empty. Create one with key=value pairs on new lines for: apikey,database_name,database_host as a bare minimum.", "error");
            }

        }

        /// <summary>
        /// Appends one line, stamped with the local time, to BelteTec.log or to BelteTec_Debug.log
        /// for level debug, both in the executable's folder; a write failure is reported only in
        /// debug mode.
        /// </summary>
        private static void WriteLog(string message, string level="info")
        {
            if (message == null) {
                return;
            }
            string filename = "BelteTec";
            if (level == "debug")
            {
                filename = "BelteTec_Debug";
            }
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string timeStamp = DateTime.Now.ToString();
                // Opens in append mode and closes after each line, so every message is flushed
                // before any later Environment.Exit.
                using (StreamWriter fs = new StreamWriter(basePath + "\\"+filename+".log", true))
                {
                    fs.WriteLine(timeStamp + "\t" + message);
                }
            }
            catch
            {
                if (debugMode)
                {
                    Console.WriteLine("DEBUG\tUnable to write to log. Possible permissions issue. Ignoring.");
                }
            }
        }

        /// <summary>
        /// Writes a message to the console and the logs by level; an error-level message then calls
        /// Finalise(true), so this call never returns for errors.
        /// </summary>
        private static void LogMessage(string message,string level="info")
        {
            ConsoleColor foregroundColor = ConsoleColor.White;
            switch (level)
            {
                case "error":
                    foregroundColor = ConsoleColor.Red;
                    break;
                case "debug":
                    foregroundColor = ConsoleColor.Yellow;
                    // Without debug mode, debug messages skip the console and only reach the debug
                    // log file.
                    if (!debugMode)
                    {
                        WriteLog(level.ToUpper() + "\t" + message, "debug");
                        return;
                    }
                    break;
                case "warning":
                    break;
                case "info":
                    break;
            }
            Console.ForegroundColor = foregroundColor;
            System.Console.WriteLine(level.ToUpper()+"\t"+message);
            Console.ForegroundColor = ConsoleColor.White;
            // The debug log receives every message that reaches this point, whatever its level;
            // the main log below receives only info, warning and error lines.
            WriteLog(level.ToUpper() + "\t" + message,"debug");
            switch (level)
            {
                case "error":
                    WriteLog(level.ToUpper() + "\t" + message, "info");
                    // Finalise(true) ends the process, so code after an error-level LogMessage
                    // call never runs.
                    Finalise(true);
                    break;
                case "debug":
                    break;
                default:
                    WriteLog(level.ToUpper() + "\t" + message, "info");
                    break;
            }

            
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, so O'Neil becomes O''Neil;
        /// null stays null so callers can write NULL instead.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Encrypts with AES under the MD5 hash of encryptSecret, using the same bytes as key and
        /// IV, so the same input always gives the same Base64 output; DecryptToString reverses it.
        /// </summary>
        public static string EncryptString(string toEncrypt)
        {
            // Need a hiding place, I mean a byte array to hide the string
            byte[] encrypted = System.Text.Encoding.UTF8.GetBytes(encryptSecret);
            byte[] key = null;

            // Creating a key
            using (MD5 md5 = MD5.Create())
            {
                // MD5 yields 16 bytes, so the AES key is 128 bits long.
                key = md5.ComputeHash(encrypted);
            }

            // Creating a AES Object
            using (Aes aes = Aes.Create())
            {
                // The cipher mode and padding are the .NET Aes defaults, CBC with PKCS7, and
                // DecryptToString must use the same ones to read the value back.
                using (ICryptoTransform encryptor = aes.CreateEncryptor(key, key))
                {
                    try
                    {
                        // Encrypt data
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(toEncrypt);
                        // Base64 makes the cipher bytes storable as one line of config.ini text.
                        return Convert.ToBase64String(encryptor.TransformFinalBlock(buffer, 0, buffer.Length));
                    }
                    catch (Exception e)
                    {
                        LogMessage("Unable to encrypt apikey.  Error: " + e.Message + "; " + e.InnerException,"error");
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Reverses EncryptString: it derives the same key and IV from encryptSecret,
        /// Base64-decodes the input and decrypts it to UTF-8 text. A decryption failure is logged
        /// at error level and ends the run.
        /// </summary>
        public static string DecryptToString(string encryptedData)
        {
            // Again a hiding place, I mean a byte array to hide the string
            byte[] storage = System.Text.Encoding.UTF8.GetBytes(encryptSecret);
            byte[] key = null;

            // Do you need to create that KEY
            using (MD5 md5 = MD5.Create())
            {
                key = md5.ComputeHash(storage);
            }

            // We got the string, but you need raw data
            byte[] encrypted = Convert.FromBase64String(encryptedData);

            // Time to Decrypt that...
            using (Aes aes = Aes.Create())
            {
                // The Base64 decoding above sits outside this try, so malformed Base64 throws
                // FormatException to the caller instead of being logged here.
                using (ICryptoTransform decryptor = aes.CreateDecryptor(key, key))
                {
                    try
                    {
                        // Decrypt this and return as text
                        byte[] finalplain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                        // Decoding as UTF-8 matches EncryptString, which encoded the key text as
                        // UTF-8 before encrypting it.
                        return System.Text.Encoding.UTF8.GetString(finalplain);
                    }
                    catch (Exception e)
                    {
                        LogMessage("Unable to decrypt apikey. If this persists, add an apikeyUnencrypted key into the config file with the unencrypted apikey. Error: " + e.Message + "; " + e.InnerException, "error");
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches one page of records and passes it to ReadJson, which calls back here with the
        /// next cursor, so the pages are read by recursion one level per page. In local mode the
        /// first call reads JSON files from the api folder instead.
        /// </summary>
        public static void GetData(string cursor=null)
        {
            if (config.ContainsKey("mode") && config["mode"].ToLower() == "local")
            {
                // The first call reads every file in the api folder, so a cursor found in one of them has nothing more to fetch
                if (cursor != null)
                {
                    // Cursors found in local files would start another pass over the same files,
                    // so only the first call, with a null cursor, does any work.
                    return;
                }
                LogMessage("Local mode requested. Searching for json in an api folder. To get the latest assets, turn off local mode in the config.ini e.g. by putting a # in front of mode=local.", "info");
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "\\api");
                if (!dir.Exists)
                {
                    LogMessage("Couldn't find an api folder. Expected one here: " + dir.ToString(), "error");
                    return;
                }
                // GetFiles gives no guaranteed order, so any non-schema JSON file can be the one
                // that supplies the headers.
                FileInfo[] files = dir.GetFiles("*.json");
                if (files.Length < 1)
                {
                    LogMessage("No json files in the api folder. Please either turn off local mode or download from the api and put the json here: " + dir.ToString(), "error");
                    return;
                }
                try
                {
                    foreach (FileInfo file in files)
                    {
                        // schema.json is read by GetDesiredAttributes and holds attribute names,
                        // not rows.
                        if (file.Name == "schema.json")
                        {
                            continue;
                        }

                        using (StreamReader sr = new StreamReader(file.Open(FileMode.Open, FileAccess.Read)))
                        {
                            var result = sr.ReadToEnd();
                            // The first file is read with a null cursor so its headers are kept;
                            // later files pass their own name as cursorCurrent, which makes
                            // ReadJson skip their headers and only append rows.
                            apiIndex += 1;
                            LogMessage("Reading from " + file.Name, "info");
                            // Headers come from the first file; the others are read as the pages that follow it
                            ReadJson(result, fieldHeaders.Count > 0 ? file.Name : cursor);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessage("Couldn't read from all files in the api directory. Check permissions. Error: " + e.Message, "error");
                }
                return;
            }

            // Start by getting everything, then use the cursor to process
            string apiLastProcessedStr = apiLastProcessed.ToString("o");
            LogMessage("Fetching data from API using cursor " + cursor, "info");
            // The query carries the attribute list, the page size of apiLimit and d=true; the
            // cursor and modTime parameters are added below.
            string url = apiUrl.Trim().TrimEnd('/') + "/query?f=" + apiAttributes + "&limit=" + apiLimit + "&d=true";
            if (cursor != null && cursor != "")
            {
                url += "&cursor=" + cursor;
            }
            // The round-trip "o" format never gives an empty string, so modTime is always sent; on
            // a full load it is MinValue, the earliest representable time, so every record
            // qualifies.
            if (apiLastProcessedStr != null && apiLastProcessedStr != "")
            {
                url += "&modTime=" + apiLastProcessedStr;
            }
            LogMessage("Requesting data from " + url, "debug");

            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = "GET";
                request.Headers.Add("Authorization", "Bearer " + apikeyUnencrypted);
                // Any failure at any depth of the page recursion reaches the catch below, and its
                // error-level message ends the run.
                using (WebResponse response = request.GetResponse())
                {

                    using (Stream dataStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(dataStream))
                        {
                            var result = reader.ReadToEnd();
                            apiIndex += 1;
                            // The cursor this page was requested with becomes cursorCurrent: it is
                            // null only on the first page, so headers are read only from that
                            // page.
                            ReadJson(result, cursor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage("API call was invalid. Check there is an internet connection, the attributes supplied exist, the api is up, url is valid and the api key is valid. URL: " + url + ". Error: " + e.Message, "error");
            }
        }
        /// <summary>
        /// Asks the API, or schema.json in local mode, for extra attribute names, which ReadJson
        /// appends to apiAttributes. A failed API call is only logged at debug level, so the run
        /// carries on with the configured attributes.
        /// </summary>
        public static void GetDesiredAttributes()
        {
            if (config.ContainsKey("mode") && config["mode"].ToLower() == "local")
            {
                LogMessage("Local mode requested. Searching for schema.json in an api folder. To get the latest assets, turn off local mode in the config.ini e.g. by putting a # in front of mode=local.", "info");
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "\\api");
                if (!dir.Exists)
                {
                    LogMessage("Couldn't find an api folder. Expected one here: " + dir.ToString(), "error");
                    return;
                }
                // Exactly schema.json is matched, so the loop reads at most one file.
                FileInfo[] files = dir.GetFiles("schema.json");
                if (files.Length < 1)
                {
                    LogMessage("No schema.json files in the api folder. Please either turn off local mode or download from the api and put the schema.json here: " + dir.ToString(), "error");
                    return;
                }
                try
                {
                    foreach (FileInfo file in files)
                    {
                        using (StreamReader sr = new StreamReader(file.Open(FileMode.Open, FileAccess.Read)))
                        {
                            var result = sr.ReadToEnd();
                            LogMessage("Reading from " + file.Name, "info");
                            ReadJson(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessage("Couldn't read from all files in the api directory. Check permissions. Error: " + e.Message, "error");
                }
                return;
            }
            //begin API call here
            string url = apiUrl.Trim().TrimEnd('/') + "/integrations/schema?tool=beltetec&software=intramaps";

            // The URL carries fixed tool and software parameters; the response is expected to hold
            // a schema array of attribute names.
            LogMessage("Requesting array of client-defined attributes from " + url, "debug");
            try
            {
                
                WebRequest request = WebRequest.Create(url);
                request.Method = "GET";
                request.Headers.Add("Authorization", "Bearer " + apikeyUnencrypted);
                using (WebResponse response = request.GetResponse())
                {

                    using (Stream dataStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(dataStream))
                        {
                            var result = reader.ReadToEnd();
                            ReadJson(result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A debug-level message doesn't end the run, unlike the error-level messages used
                // in the local-mode branch above.
                LogMessage("API call to get desired attributes failed. Defaulting to hardcoded attributes or those in the config.ini. Check there is an internet connection, the api is up, url is valid and the api key is valid. URL: " + url + ". Error: " + e.Message, "debug");
            }
        }

        /// <summary>
        /// Walks the JSON token by token, using the last property name and the last array name as
        /// state. It fills fieldHeaders from headers objects, assets from rows arrays,
        /// assetsToDelete from deleted_components, extends apiAttributes from a schema array, and
        /// follows a cursor by calling GetData. cursorCurrent is null only for the first page, and
        /// only then are headers recorded.
        /// </summary>
        public static void ReadJson(string json,string cursorCurrent=null)
        {
            if (json == null)
            {
                return;
            }
            JsonTextReader reader = new JsonTextReader(new StringReader(json));

            // propName is the most recent property name, or the last header name assigned in a
            // row; objectName is the most recent array property among rows, headers and schema,
            // and it stays set until another of those arrays starts.
            string propName = null;
            string objectName = null;
            string cursor = null;
            string apiDesiredAttributes = "";
            try
            {
                while (reader.Read())
                {
                    // The token type is compared by its enum name, for example PropertyName,
                    // StartArray or EndObject.
                    string valueType = reader.TokenType.ToString();
                    string value = null;
                    if (reader.Value != null)
                    {
                        value = reader.Value.ToString();
                    }

                    // Values into dictionaries below
                    if (valueType == "PropertyName" && value != null)
                    {
                        // For named values that apply to fieldheaders (e.g. data_type, field_name)/rows (e.g. component_record_id, shape_projection, shape_wkt etc.) that have no array around the actual rows
                        propName = value;
                    }
                    else if (propName == "deleted_components" )
                    {
                        // deleted_components comes before the other branches, so every valued
                        // token after that property, up to the next property name, is taken as an
                        // id, and repeats are ignored.
                        if (value != null && !assetsToDelete.Contains(value)) {
                            assetsToDelete.Add(value);
                        }
                    }
                    // For rows
                    else if (valueType == "StartArray" && objectName == "rows")
                    {
                        // nothing to do here but not working with objects with core loop. So we end up with an object with no properties at the end
                        if (propName != null && propName != "Array")
                        {
                            // Inside rows, each inner array opens a new asset dictionary, but only
                            // while propName is set: the rows property sets it for the first row,
                            // and the previous row's last header name sets it for the rows after
                            // that.
                            assets.Add(new Dictionary<string, string>());
                            propName = null;
                        }
                    }
                    // For headers
                    else if ((valueType == "StartArray") && (propName == "rows" || propName == "headers" || propName == "schema"))
                    {
                        // The first StartArray after a rows, headers or schema property only
                        // records which kind of array is being read.
                        objectName = propName;
                        continue;
                    }
                    // Applies to headers so that a dictionary element is created/updated when the start of a row is detected
                    else if (valueType == "StartObject" && objectName == "headers")
                    {
                        // Each header object opens a new dictionary, but only on the first page,
                        // so later pages can't add duplicate headers.
                        if (cursorCurrent == null)
                        {
                            fieldHeaders.Add(new Dictionary<string, string>());
                        }
                    }
                    // skip closers
                    else if (valueType == "EndArray")
                    {
                        continue;
                    }
                    else if (valueType == "EndObject")
                    {
                        continue;
                    }
                    // Track the cursor value
                    else if (propName == "cursor")
                    {
                        // The cursor is tested before the rows branch, so a cursor that appears
                        // after the rows array is still captured and not taken as a row value.
                        cursor = value;
                    }
                    // Support headers values without an array around them
                    else if (objectName == "headers" && cursorCurrent == null)
                    {

                        // Each key and value goes into the newest header dictionary, and the first
                        // occurrence of a key wins; a value before any StartObject creates the
                        // first dictionary.
                        int fieldHeadersLength = fieldHeaders.Count;
                        if (fieldHeadersLength == 0)
                        {
                            fieldHeaders.Add(new Dictionary<string, string>());
                            fieldHeadersLength++;
                        }
                        int fieldHeaderIndex = fieldHeadersLength - 1;
                        if (! fieldHeaders[fieldHeaderIndex].ContainsKey(propName))
                        {
                            fieldHeaders[fieldHeaderIndex].Add(propName, value);
                        }
                    }
                    else if (objectName == "rows")
                    {

                        // blow through the headers length to fill in the rows - they should be in order api side but we can't assume so we'll just use the headers key to fill in the relevant values.
                        int tempLength = assets.Count;
                        if (tempLength == 0)
                        {
                            assets.Add(new Dictionary<string, string>());
                            tempLength++;
                        }
                        int arrayIndex = tempLength - 1;
                        int currentAssetLength = assets[arrayIndex].Count;
                        // Values are matched to headers by position: with headers
                        // component_record_id, status and shape_wkt, a row holding c1, active and
                        // a WKT string fills those keys in that order, and any value past the last
                        // header is dropped.
                        if (fieldHeaders.Count > currentAssetLength)
                        {
                            propName = fieldHeaders[currentAssetLength]["name"];
                            if (!assets[arrayIndex].ContainsKey(propName))
                            {
                                assets[arrayIndex].Add(propName, value);
                            }
                        }
                    }
                    // support named attributes without an array around them
                    else if (objectName == "schema")
                    {
                        // Starts from apiAttributes and appends each value: with apiAttributes
                        // "a,b" and a schema of c and d, the result is "a,b,c" and then "a,b,c,d".
                        // Names already in the list are appended again.
                        apiDesiredAttributes = (apiDesiredAttributes == "" ? apiAttributes : apiDesiredAttributes).Trim(',')+"," + value;
                    }
                }
                if (cursor != null && cursor != "")
                {
                    // The next page is fetched only after this page is fully parsed, so its rows
                    // append after this page's rows in assets.
                    GetData(cursor);
                }
                if (apiDesiredAttributes != "")
                {
                    // Applied only when a schema array was read, so row pages leave apiAttributes
                    // unchanged.
                    apiAttributes = apiDesiredAttributes;
                }
            }
            catch (Exception e)
            {
                // Error level ends the run; a malformed page at any depth stops the sync before
                // anything is written.
                LogMessage("Couldn't parse json supplied from the API. Error: "+ e.Message, "error");
            }


        }

        /// <summary>
        /// Builds connectionString from the database_* settings and proves it works by opening and
        /// closing one connection; MSQLDatabaseRead and MSQLDatabaseUpdate depend on this having
        /// run first.
        /// </summary>
        private static void MSQLDatabaseConnect()
        {
            Console.WriteLine("Checking can connect to database.");

            string host = "";
            string database = "";
            string user = "";
            string password = "";

            if (!config.ContainsKey("database_host"))
            {
                LogMessage("No database_host detected in the config. Please add a row that looks like database_host=servername into the config.ini and retry. database_host is the exact Server name needed to be entered into SQL Server Management Studio. It can optionally contain \\sqlexpress and optionally contain the number but is usually just the server name.", "error");
            }
            else
            {
                host = config["database_host"];
            }
            if (!config.ContainsKey("database_name"))
            {
                LogMessage("No database_name detected in the config. Please add a row that looks like database_name=database into the config.ini and retry. database_name is the database name to be writing data to.", "error");
            }
            else
            {
                database = config["database_name"];
            }
            if (config.ContainsKey("database_user"))
            {
                user = config["database_user"];
            }
            if (config.ContainsKey("database_password"))
            {
                password = config["database_password"];
            }

            try {
                // With database_user set, SQL Server logins are used; without it,
                // Trusted_Connection makes Windows authentication use the account running the
                // process.
                connectionString = "Data Source=" + host + ";Initial Catalog=" + database;
                if (user != "") {
                    connectionString += ";User ID = " + user + "; Password = " + password;
                } else {
                    connectionString += ";Trusted_Connection=True";
                }
                var con = new SqlConnection(connectionString);
                // Opening and closing right away only tests the settings; no connection is held
                // afterwards.
                con.Open();
                con.Close();
            } catch (Exception e) {
                LogMessage("Couldn't establish a connection to the database using the supplied details. Type:" + databaseType + "; host:" + host + "; database:" + database + "; user:" + user + ". Error: " + e.Message, "error");
                return;
            }
            Console.WriteLine("Database connection details are valid.");
        }

        /// <summary>
        /// Runs one SELECT and returns each row as a dictionary from column name to text value.
        /// errorOnFailure decides whether a failure ends the run or only goes to the debug log.
        /// </summary>
        private static List<Dictionary<string, string>> MSQLDatabaseRead(string sql, bool errorOnFailure=true)
        {
            List<Dictionary<string, string>> Rows = new List<Dictionary<string, string>>();
            SqlDataReader rdr = null;

            // Anything that doesn't start with SELECT, ignoring case and leading spaces, is
            // refused with an error-level message, which ends the run.
            if (! sql.ToUpper().Trim().StartsWith("SELECT") || sql.Contains("DROP DATABASE") || sql.Contains("CREATE DATABASE"))
            {
                LogMessage("Unexpected sql expected. Ensure sql doesn't contain any ; and is a select statement","error");
                return Rows;
            }
            try {
                using (SqlConnection conn = new SqlConnection(connectionString)) {
                    conn.Open();
                    var command = new SqlCommand(sql, conn);
                    // SequentialAccess requires the columns to be read left to right, which the
                    // loop below does by going from index 0 upward.
                    rdr = command.ExecuteReader(CommandBehavior.SequentialAccess);
                    // A result with no rows is logged at error level whatever errorOnFailure says,
                    // which ends the run, so the callers here all use aggregates such as COUNT,
                    // MIN or MAX that always return one row.
                    if (rdr == null || !rdr.HasRows) {
                        LogMessage("No results were returned.","error");
                        return Rows;
                    }
                    try {
                        while (rdr.Read()) {
                            var fields = new Dictionary<string, string>();
                            for (int i = 0; i < rdr.FieldCount; i++) {
                                string name = rdr.GetName(i);
                                string val = "";
                                // Unnamed columns, such as COUNT(*) without an alias, are stored
                                // as col0, col1 and so on by position.
                                if (name == null || name == "")
                                {
                                    name = "col" + i.ToString();
                                }
                                try
                                {
                                    // DBNull converts to an empty string, so NULL comes back as ""
                                    // and a value that can't be read also stays "".
                                    val = rdr.GetValue(i).ToString();
                                }
                                catch {
                                    LogMessage("Unexpected data type in data for column "+i+". Setting value to null.","debug");
                                }
                                // The indexer overwrites, so when two columns share a name only
                                // the later value is kept.
                                fields[name] = val;
                            }
                            Rows.Add(fields);
                        }
                    } catch (Exception e) {
                        if (errorOnFailure)
                        {
                            LogMessage("Couldn't parse sql results. Possible unexpected or invalid sql '" + sql + "'. Error: " + e.Message, "error");
                        } else
                        {
                            LogMessage("Couldn't parse sql results. Possible unexpected or invalid sql '" + sql + "'. Error: " + e.Message, "debug");
                        }
                    }
                }
            } catch (Exception e) {
                if (errorOnFailure)
                {
                    LogMessage("Couldn't run sql '" + sql + "'. Error: " + e.Message, "error");
                }
                else
                {
                    LogMessage("Couldn't run sql '" + sql + "'. Error: " + e.Message, "debug");
                }
            }
            return Rows;
        }
        /// <summary>
        /// Runs one non-query statement on a new connection after checking that it starts with an
        /// expected command; a statement that fails the check is logged at error level and ends the
        /// run.
        /// </summary>
        private static void MSQLDatabaseUpdate(string sql, bool errorOnFailure = true)
        {
            // A statement without a space has no command word to extract and is dropped with only
            // a debug message.
            if (sql == "" || ! sql.Contains(" ")) {
                LogMessage("Invalid SQL: " + sql,"debug");
                return;
            }
            if (sql.Contains("DROP DATABASE") || sql.Contains("CREATE DATABASE"))
            {
                LogMessage("Unexpected sql expected. Ensure sql doesn't contain any ; and is not malicious. SQL: " + sql, "error");
                return;
            }
            // The first word before the first space, uppercased: "DROP VIEW dbo.x" gives DROP and
            // "CREATE UNIQUE CLUSTERED INDEX ..." gives CREATE, so every CREATE or DROP form
            // passes.
            string commandType = sql.ToUpper().Substring(0, sql.IndexOf(' ')).Trim();
            // validation
            if (commandType != "DROP" && commandType != "CREATE" && !sql.ToUpper().StartsWith("DBCC CHECKIDENT") && !sql.ToUpper().StartsWith("INSERT INTO DBO.") && !sql.ToUpper().StartsWith("ALTER TABLE DBO.") && !sql.ToUpper().Contains("ADD CONSTRAINT") && !sql.ToUpper().StartsWith("DELETE FROM DBO.") && !sql.ToUpper().StartsWith("ALTER TABLE dbo.cache_inbound DROP COLUMN") && !sql.ToUpper().StartsWith("ALTER TABLE dbo.cache_inbound ADD shape") && ! sql.ToUpper().StartsWith("UPDATE DBO.CACHE_INBOUND SET SHAPE ="))
            {
                // Reached only when no allowed prefix matched and the statement contains no ADD
                // CONSTRAINT; the error ends the run.
                LogMessage("Encountered unexpected command. Expected CREATE/INSERT INTO dbo./DROP/UPDATE/DBCC CHECKIDENT. Cancelling query. SQL: " + sql, "error");
                return;
            }
            try {
                using (SqlConnection conn = new SqlConnection(connectionString)) {
                    conn.Open();
                    // Each statement runs on its own connection with no shared transaction, so
                    // statements that succeed before a failure stay committed.
                    var command = new SqlCommand(sql, conn) { CommandType = System.Data.CommandType.Text };
                    command.ExecuteNonQuery();
                }
            } catch (Exception e) {
                if (errorOnFailure)
                {
                    LogMessage("Couldn't run sql '" + sql + "'. Error: " + e.Message, "error");
                }
                else
                {
                    LogMessage("Couldn't run sql '" + sql + "'. Error: " + e.Message, "debug");
                }
            }
        }
        /// <summary>
        /// Returns true only when OBJECT_ID finds a table or view with that name; an unsupported
        /// type or a failed lookup returns false.
        /// </summary>
        private static bool MSQLDatabaseCheckObject(string obj, string objType, bool errorOnFailure=true)
        {
            string objTypeForSql = "U";
            switch (objType.ToLower())
            {
                case "view":
                    objTypeForSql = "V";
                    break;
                case "table":
                    break;
                default:
                    LogMessage("Unsupported object type of "+objType+" cannot check whether " + obj +" exists. Supported types are view|table","debug");
                    return false;
            }
            // OBJECT_ID returns NULL for a missing object and COUNT ignores NULL, so the query
            // gives "1" when the object exists and "0" when it doesn't, and always exactly one
            // row.
            List<Dictionary<string, string>> result = MSQLDatabaseRead("select COUNT(OBJECT_ID('" + obj + "', '"+ objTypeForSql+"')) as obj_exists", errorOnFailure);
            if (result.Count > 0 && result[0].ContainsKey("obj_exists"))
            {
                // Any text other than "1" counts as missing.
                return result[0]["obj_exists"] == "1";
            }
            LogMessage("Couldn't check if " + obj + " exists. Possible permissions issue or change in logic. Ignoring but this may result in an error later on.","debug");
            return false;
        }




        /// <summary>
        /// Returns the contents of the specified file as a byte array, 
        /// with the specified web  addres.
        /// </summary>
        /// <param name="url">The URL where the file is to be downloaded.</param>
        /// <returns>A byte array containing the remote file's contents.</returns>
        public static byte[] DownloadFromWebAsBytes(string url)
        {
            var client = new HttpClient();
            byte[] content = null;
            // A null URL or one under 3 characters returns null without making a request.
            if (url == null || url.Length <3)
            {
                return content;
            }
            try
            {
                var result = client.GetAsync(url).Result;
                if (result.IsSuccessStatusCode)
                {
                    content = result.Content.ReadAsByteArrayAsync().Result;
                }
                // A non-success status leaves content null, and a body under 2 bytes is treated
                // the same, so callers get either null or at least 2 bytes.
                if (content == null || content.Length<2)
                {
                    return null;
                }
            }
            catch (AggregateException e )
            {
                // Network failures surface as AggregateException because of .Result; after this
                // warning, content is still null and that is what is returned.
                LogMessage("Couldn't check for the latest version of this software. Please apply updates manually or fix the problem. Error: " + e.Message, "warning");
            }
            return content;

        }

        /// <summary>
        /// This function update the calling command module (.exe) with the bytes from a buffer in memory
        /// </summary>
        /// <param name="buffer">The array of bytes that have the data of the new codemodule</param>
        private static void UpdateSelf(byte[] buffer)
        {
            // Writes the new executable and a batch script next to the running one, then starts
            // the script and exits; any failure before that point logs a warning and returns, so
            // the current version keeps running.
            if (buffer.Length < 5)
            {
                LogMessage("Skipping update due to the new version filesize being too small. Possibly corrupt, empty or missing.", "warning");
                return;
            }
            string cmdModule;
            string cmdModuleFileName;
            string cmdModuleFolder;
            string cmdModuleArchiveFolder;
            string cmdModuleArchivePath;
            try
            {
                // An empty Location means there is no file to replace, so the update is abandoned.
                cmdModule = Assembly.GetExecutingAssembly().Location; //get current file location
                if (cmdModule == "")
                {
                    LogMessage("Skipping update as couldn't get current filepath.", "warning");
                    return;
                }
                cmdModuleFileName = Path.GetFileName(cmdModule); //get fileName
                // For an executable at C:\Tools\sync.exe, the file name is sync.exe and
                // cmdModuleFolder is the extensionless path C:\Tools\sync, so the update goes to
                // C:\Tools\sync_Update.exe and the script to C:\Tools\sync_Update.bat.
                cmdModuleFolder = Path.Combine(Path.GetDirectoryName(cmdModule), Path.GetFileNameWithoutExtension(cmdModule)); //build a new fileName in the current directory
                // The timestamp makes each archived copy, such as Archive\sync.exe_ followed by
                // the time, a new name, so repeated updates don't overwrite each other.
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                cmdModuleArchiveFolder = Path.Combine(Path.GetDirectoryName(cmdModule), "Archive");
                cmdModuleArchivePath = Path.Combine(cmdModuleArchiveFolder, cmdModuleFileName + "_" + timestamp);
            }
            catch
            {
                LogMessage("Skipping update as couldn't get a filepath of where to apply the update.", "warning");
                return;
            }
            try
            {
                LogMessage("Downloading update to \n\t" + cmdModuleFolder + "_Update.exe", "debug");
                // The new build is written under a different name because the running executable
                // is locked until this process exits.
                File.WriteAllBytes(cmdModuleFolder + "_Update.exe", buffer); //write it
            }
            catch
            {
                LogMessage("Skipping update as couldn't write the update.exe to " + cmdModuleFolder, "warning");
                return;
            }
            // Checks that the file is really on disk before writing a script that would move it
            // over the running executable.
            if (!File.Exists(cmdModuleFolder + "_Update.exe"))
            {
                LogMessage("Skipping update as the update.exe wasn't written to " + cmdModuleFolder, "warning");
                return;
            }
            LogMessage("Downloading self-update application to \n\t" + cmdModuleFolder + "_Update.bat. \n\tThis file should self-delete after applying the update. If it remains, you may have inadequate permissions.", "debug");
            try
            {
                //Create a new update _Update.bat hat will: wait until the application close, move the old version to archive, move the new version to the current folder and self destruct
                using (StreamWriter sw = new StreamWriter(File.Create(cmdModuleFolder + "_Update.bat")))
                {
                    sw.WriteLine("@ECHO OFF");
                    sw.WriteLine("TIMEOUT /t 1 /nobreak > NUL"); //wait one second to ensure the program closes
                    sw.WriteLine("TASKKILL /IM \"{0}\" > NUL", cmdModuleFileName); //follow up willkilling the process if not closed already
                    sw.WriteLine("IF NOT EXIST \\\" {0}\\\" MKDIR \"{0}\"", cmdModuleArchiveFolder); //Create the archive folder
                    // The old executable is moved into the archive before the new one is moved
                    // onto its path, so the second MOVE has a free target.
                    sw.WriteLine("MOVE \"{0}\" \"{1}\"", cmdModule, cmdModuleArchivePath); //move the old version to Archive            
                    sw.WriteLine("MOVE \"{0}\" \"{1}\"", cmdModuleFolder+"_Update.exe", cmdModule); //move the new version to current folder
                    // %~f0 expands to the script's own full path, so the batch file deletes itself
                    // as its last step.
                    sw.WriteLine("DEL \"%~f0\"", cmdModule); //delete the update.bat
                }
            }
            catch
            {
                LogMessage("Skipping update as couldn't write the update.bat to " + cmdModuleFolder, "warning");
                return;
            }
            LogMessage("Applying update. Please rerun after update has been applied.", "info");
            // Called only after both files exist; if the script starts, the process exits inside
            // ApplyUpdate.
            ApplyUpdate(cmdModule, cmdModuleFolder);
        }

        /// <summary>
        /// Starts the update script without a window, with the executable's folder as working
        /// directory, then exits at once so the script can move the now unlocked executable.
        /// filepath is the executable path and filename the extensionless prefix built in
        /// UpdateSelf.
        /// </summary>
        private static void ApplyUpdate(string filepath, string filename)
        {
            try
            {
                Process.Start(new ProcessStartInfo(filename + "_Update.bat") { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(filepath) });
                // Exiting releases the executable file; the script's one-second TIMEOUT and
                // TASKKILL follow this exit before it moves any files.
                Environment.Exit(0);
            }
            catch
            {
                // Reached only if the script couldn't be started; Main then carries on with the
                // current version and the downloaded files left in place.
                LogMessage("Skipping update as couldn't run the update.bat from" + filename, "warning");
                return;
            }
        }
    }
}
