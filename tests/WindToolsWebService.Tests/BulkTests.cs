/*
 * Tests the bulk-update endpoints end to end through the shared ServiceFixture client. Zip
 * archives are built in memory, each holding a bulk.json stage list and the files it names, and
 * are posted to validate or execute. Results are checked in four places: the answer JSON, the
 * device's file listing, a read of the Site Name parameter, and the simulated device's firmware
 * image. Each test first pings the service and loads the test configuration. Tests that act on a
 * running job start execute without awaiting it, poll the updates endpoint until the long upload
 * stage shows progress, and then post cancel or skip while that stage is still running.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using JcaController.Communication;
using WindToolsService.Common;

namespace WindToolsWebService.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the single ServiceFixture and never run in parallel with
    /// each other, so the shared device, configuration and bulk state are touched by one test at a
    /// time.
    /// </summary>
    [Collection(ServiceCollection.NAME)]
    public class BulkTests
    {
        private const string SERIAL = ServiceFixture.SERIAL_DEVICE_SERIAL;
        /// <summary>
        /// File-listing route for the serial device under test; the space in the device name is
        /// escaped as %20 in the query string.
        /// </summary>
        private const string FILES = "/api-v1/files?SerialNumber=" + SERIAL + "&DeviceName=WindTool%20Controller&ConnectionType=Serial";
        private readonly ServiceFixture _service;

        public BulkTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task ValidateAcceptsAFileOfEveryKindOfStage()
        {
            await PrepareAsync();
            // FullZip has one stage of each kind, and validate is expected to give the stage names
            // back in the same order as bulk.json lists them.
            JsonElement result = await PostZipAsync("validate", FullZip("Validated"));
            Assert.True(Success(result), Response(result));
            Assert.Equal(new[] { "Parameters", "Files", "Firmware", "Export" }, result.GetProperty("stages").EnumerateArray().Select(x => x.GetString()));
        }

        [Fact]
        public async Task ExecuteRunsTheStagesAndGivesTheExportAsADownload()
        {
            await PrepareAsync();
            JsonElement result = await PostZipAsync("execute", FullZip("Executed"));
            Assert.True(Success(result), Response(result));
            // Each later assert checks one stage's effect: the Parameters stage wrote Site Name,
            // the Files stage uploaded executed.txt, the Firmware stage stored image.bin, and the
            // Export stage made a download.
            Assert.Contains("\"Executed\"", await SiteNameAsync());
            Assert.Contains("executed.txt", await _service.Client.GetStringAsync(FILES));
            // The device is found by serial number among DeviceConnection.Simulated, and its
            // stored FirmwareImage bytes are decoded to compare with the image.bin text
            // "image:Executed".
            Assert.Equal("image:Executed", Encoding.UTF8.GetString(DeviceConnection.Simulated.First(x => x.DeviceInformation.SerialNumber == SERIAL).FirmwareImage!));
            // Assert.Single fails unless exactly one download key comes back; only the Export
            // stage produces one in this zip.
            string key = Assert.Single(result.GetProperty("DownloadKeys").EnumerateArray()).GetString()!;
            Assert.Contains("\"Executed\"", await _service.Client.GetStringAsync($"/api-v1/files/download/{key}"));
        }

        [Fact]
        public async Task UpdatesShowTheRunningStageAndItsProgress()
        {
            await PrepareAsync();
            // The run is deliberately not awaited, so the test can read updates while the job is
            // still going.
            Task<JsonElement> run = PostZipAsync("execute", LongZip("progress.bin", "Progress"));
            JsonElement update = await WaitForUploadAsync();
            Assert.Equal("Upload", update.GetProperty("stage").GetString());
            // WaitForUploadAsync already waits for progress above 0; the upper bound of 99 also
            // shows the update was taken mid-stage rather than at the end.
            Assert.InRange(update.GetProperty("progress").GetInt32(), 1, 99);
            Assert.True(Success(await run));
        }

        [Fact]
        public async Task CancelStopsTheRunAndCancelsTheRemainingStages()
        {
            await PrepareAsync();
            Task<JsonElement> run = PostZipAsync("execute", LongZip("cancelled.bin", "Cancelled"));
            await WaitForUploadAsync();
            (await _service.Client.PostAsync("/api-v1/bulk/cancel", null)).EnsureSuccessStatusCode();
            JsonElement result = await run;
            Assert.False(Success(result));
            // Every stage result is expected to read Cancelled, including the stage that was
            // running and the stages that had not started.
            Assert.All(Statuses(result), x => Assert.Equal("Cancelled", x));
            // The interrupted upload must leave no cancelled.bin on the device.
            Assert.DoesNotContain("cancelled.bin", await _service.Client.GetStringAsync(FILES));
        }

        [Fact]
        public async Task SkipSkipsTheNextStage()
        {
            await PrepareAsync();
            Task<JsonElement> run = PostZipAsync("execute", LongZip("skipped.bin", "Skipped"));
            await WaitForUploadAsync();
            (await _service.Client.PostAsync("/api-v1/bulk/skip", null)).EnsureSuccessStatusCode();
            JsonElement result = await run;
            // The running Upload stage still completes, the following "Site name" stage is Skipped
            // and Export completes, so skip acts on the next stage and not the current one.
            Assert.Equal(new[] { "Complete", "Skipped", "Complete" }, Statuses(result));
            // Because the Site name stage was skipped, Site Name never becomes "Skipped".
            Assert.DoesNotContain("\"Skipped\"", await SiteNameAsync());
        }

        [Fact]
        public async Task CumulusListsValidatesAndExecutesItsFiles()
        {
            await PrepareAsync();
            string folder = FilePaths.CUMULUS_BULK_UPDATES_PATH;
            // Deletes every file in the shared Cumulus folder, so the first query below sees no
            // updates at all.
            Array.ForEach(Directory.GetFiles(folder), File.Delete);
            JsonElement none = await GetAsync("/api-v1/bulk/cumulus-get-updates");
            Assert.False(none.GetProperty("isCumulusBulkUpdatesAvailable").GetBoolean());
            Assert.NotEmpty(none.GetProperty("message").GetString()!);

            // Once a zip and ReleaseNotes.md are added, only the zip is expected in the list of
            // bulk files, and the notes text comes back separately as markdown.
            File.WriteAllBytes(Path.Combine(folder, "site.zip"), FullZip("Cumulus"));
            File.WriteAllText(Path.Combine(folder, "ReleaseNotes.md"), "# Site update");
            JsonElement updates = await GetAsync("/api-v1/bulk/cumulus-get-updates");
            Assert.Equal("site.zip", Assert.Single(updates.GetProperty("bulkupdateFiles").EnumerateArray()).GetString());
            Assert.Equal("# Site update", updates.GetProperty("releaseNotesMarkdown").GetString());
            Assert.True(Success(await GetAsync("/api-v1/bulk/cumulus-validate?bulkfile=site.zip")));
            // The execute answer is parsed from the raw text, as PostZipAsync does; Success and
            // Response accept either casing.
            JsonElement result = JsonDocument.Parse(await _service.Client.GetStringAsync("/api-v1/bulk/cumulus-execute?bulkfile=site.zip")).RootElement;
            Assert.True(Success(result), Response(result));
            Assert.Contains("\"Cumulus\"", await SiteNameAsync());
        }

        [Fact]
        public async Task ValidationNamesEveryStageProblem()
        {
            await PrepareAsync();
            // Four stages, each with a different fault: the device is not connected, a named file
            // is missing from the zip, an export id is not in the configuration, and one stage
            // names both Firmware and Files. The single response is expected to report all four
            // problems.
            JsonElement result = await PostZipAsync("validate", Zip(new object[]
            {
                new { Name = "Away", SerialNumber = "WTC-9999", Files = new[] { "a.txt" } },
                new { Name = "Missing", SerialNumber = SERIAL, Files = new[] { "nothere.txt" } },
                new { Name = "Unknown", SerialNumber = SERIAL, ExportParameters = new[] { 1, 99 } },
                new { Name = "Both", SerialNumber = SERIAL, Firmware = "a.txt", Files = new[] { "a.txt" } },
            }, ("a.txt", "a")));
            Assert.False(Success(result));
            Assert.Contains("WTC-9999 is not connected", Response(result));
            Assert.Contains("nothere.txt is not in the zip", Response(result));
            Assert.Contains("parameter 99 is not in the current configuration", Response(result));
            Assert.Contains("exactly one of", Response(result));
        }

        [Fact]
        public async Task FilesThatAreNotBulkFilesAreRefused()
        {
            var text = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("x")), "file", "bulk.txt" } };
            // A multipart upload named bulk.txt gets HTTP 400. By contrast, bytes that are not a
            // zip but are posted as bulk.zip get a success status with the problem stated in the
            // body, because PostZipAsync requires a success status.
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.PostAsync("/api-v1/bulk/validate", text)).StatusCode);
            Assert.Contains("not a zip", Response(await PostZipAsync("validate", Encoding.UTF8.GetBytes("not a zip"))));
            // Zip with null stages writes an archive that has no bulk.json.
            Assert.Contains("no bulk.json", Response(await PostZipAsync("validate", Zip(null, ("other.json", "{}")))));
            // The encoded bulkfile value decodes to ../../site.zip, a path outside the Cumulus
            // folder, and it is expected to be refused in the answer body.
            JsonElement outside = await GetAsync("/api-v1/bulk/cumulus-validate?bulkfile=..%2F..%2Fsite.zip");
            Assert.False(Success(outside));
            Assert.Contains("not a bulk file of the Cumulus folder", Response(outside));
        }

        private async Task PrepareAsync()
        {
            // DevicesTests shows the service empties the device list when pings stop, so pinging
            // first keeps the serial device listed. Setting the test configuration makes parameter
            // ids 1 and 2 exist.
            await _service.PingAsync();
            await _service.SetTestConfigurationAsync();
        }

        /// <summary>Waits until the upload stage of a LongZip run is under way.</summary>
        private async Task<JsonElement> WaitForUploadAsync()
        {
            // Polls up to 200 times with 20 ms pauses, roughly four seconds plus request time, and
            // then throws instead of letting the test hang.
            for (int attempt = 0; attempt < 200; attempt++)
            {
                JsonElement update = await GetAsync("/api-v1/bulk/updates");
                // The ValueKind check skips answers that are not objects, such as a JSON null when
                // no job is running. Status Running with progress above 0 means the upload has
                // started moving.
                if (update.ValueKind == JsonValueKind.Object && update.GetProperty("status").GetString() == "Running" && update.GetProperty("progress").GetInt32() > 0)
                {
                    return update;
                }
                await Task.Delay(20);
            }
            throw new TimeoutException("The upload stage did not start");
        }

        /// <summary>
        /// A JSON null body deserializes to a JsonElement of kind Null rather than throwing, which
        /// WaitForUploadAsync relies on.
        /// </summary>
        private async Task<JsonElement> GetAsync(string route) => await _service.Client.GetFromJsonAsync<JsonElement>(route);

        /// <summary>Posts the zip to validate (camelCase answer) or execute (PascalCase JSON text).</summary>
        private async Task<JsonElement> PostZipAsync(string route, byte[] zip)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", "bulk.zip" } };
            // EnsureSuccessStatusCode throws on any non-2xx answer, so refusals tested through
            // this helper must arrive in the body with a success status.
            HttpResponseMessage response = (await _service.Client.PostAsync($"/api-v1/bulk/{route}", form)).EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private static bool Success(JsonElement result) => Field(result, "ValidationSuccess").GetBoolean();

        private static string Response(JsonElement result) => Field(result, "ValidationResponse").GetString()!;

        /// <summary>
        /// Tries the exact name first, then the same name with its first letter lowercased, so
        /// "ValidationSuccess" falls back to "validationSuccess". If neither exists, GetProperty
        /// throws.
        /// </summary>
        private static JsonElement Field(JsonElement result, string name) =>
            result.TryGetProperty(name, out JsonElement value) ? value : result.GetProperty(char.ToLowerInvariant(name[0]) + name[1..]);

        /// <summary>
        /// Reads only the PascalCase StageResults and Status names, so it suits execute answers and
        /// not camelCase ones.
        /// </summary>
        private static IEnumerable<string?> Statuses(JsonElement result) => result.GetProperty("StageResults").EnumerateArray().Select(x => x.GetProperty("Status").GetString());

        /// <summary>
        /// Reads parameter id 2 on controller 0, which SiteName writes as the word. It returns the
        /// raw response text, so callers look for the quoted word, such as "\"Executed\"".
        /// </summary>
        private async Task<string> SiteNameAsync()
        {
            var body = new[] { new { ParameterId = new { Id = 2, ControllerIndex = 0 } } };
            return await (await _service.Client.PostAsJsonAsync("/api-v1/parameters/get", body)).Content.ReadAsStringAsync();
        }

        /// <summary>Sets Site Name to the word, uploads a file named after it, reprograms and exports.</summary>
        private static byte[] FullZip(string word) => Zip(new object[]
        {
            new { Name = "Parameters", SerialNumber = SERIAL, Parameters = "parameters.json" },
            new { Name = "Files", SerialNumber = SERIAL, Files = new[] { word.ToLowerInvariant() + ".txt", "notes.cfg" } },
            new { Name = "Firmware", SerialNumber = SERIAL, Firmware = "image.bin" },
            new { Name = "Export", SerialNumber = SERIAL, ExportParameters = new[] { 1, 2 } },
        }, ("parameters.json", SiteName(word)), (word.ToLowerInvariant() + ".txt", word), ("notes.cfg", "notes"), ("image.bin", "image:" + word));

        /// <summary>An upload long enough to act on while it runs, then a Site Name write and an export.</summary>
        private static byte[] LongZip(string bigFile, string word) => Zip(new object[]
        {
            new { Name = "Upload", SerialNumber = SERIAL, Files = new[] { bigFile } },
            new { Name = "Site name", SerialNumber = SERIAL, Parameters = "parameters.json" },
            new { Name = "Export", SerialNumber = SERIAL, ExportParameters = new[] { 2 } },
        }, (bigFile, new string('z', 60_000)), ("parameters.json", SiteName(word)));

        /// <summary>A parameters file as /parameters/export writes it.</summary>
        private static string SiteName(string word) => JsonSerializer.Serialize(new object[]
        {
            new { ParameterId = new { Id = 1, ControllerIndex = 0 }, Value = 250.5 },
            new { ParameterId = new { Id = 2, ControllerIndex = 0 }, Value = word },
        });

        /// <summary>
        /// With stages null no bulk.json is added, which lets a test build a zip without one.
        /// Otherwise bulk.json is appended after the given files.
        /// </summary>
        private static byte[] Zip(object[]? stages, params (string Name, string Text)[] files)
        {
            if (stages != null)
            {
                files = files.Append(("bulk.json", JsonSerializer.Serialize(new { DescriptionHeader = "Site update", Description = "Test", Stages = stages }))).ToArray();
            }
            var data = new MemoryStream();
            // The using block must close before ToArray, because disposing the archive writes the
            // zip's central directory. MemoryStream.ToArray still works after the archive has
            // closed the stream.
            using (var archive = new ZipArchive(data, ZipArchiveMode.Create))
            {
                foreach ((string name, string text) in files)
                {
                    // Each writer is disposed at the end of its own iteration, which flushes the
                    // entry. In Create mode a ZipArchive allows only one entry open at a time.
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }
            return data.ToArray();
        }
    }
}
