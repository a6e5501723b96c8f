/*
 * Exercises the file routes of the running service against the simulated serial controller that
 * the device form fields name. Tests upload through a multipart form, then list, download, delete
 * or cancel by file name, and fetch download content through the downloadKey that a POST returns.
 * The collection fixture shares one service and its devices, so files uploaded here stay on the
 * device for later tests, and each test uploads under names no other test uses. The progress and
 * cancel tests start a download without awaiting it and act on the same device identifier while it
 * runs.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace WindToolsWebService.Tests
{
    /// <summary>
    /// Tests in this collection share the fixture's service and run one after another, not in
    /// parallel.
    /// </summary>
    [Collection(ServiceCollection.NAME)]
    public class FilesTests
    {
        /// <summary>
        /// Passed as the Guid query or form field to the progress and cancel routes, so those calls
        /// address the transfer started for the default device of DeviceForm.
        /// </summary>
        private const string DEVICE_GUID = "WindTool ControllerWTC-1001Serial4800562.1.0";
        /// <summary>
        /// Listing query for the same default device; the space in the device name is
        /// percent-encoded because the string goes straight into the URL.
        /// </summary>
        private const string LISTING = "/api-v1/files?SerialNumber=WTC-1001&DeviceName=WindTool%20Controller&ConnectionType=Serial";
        private readonly ServiceFixture _service;

        public FilesTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Pings first so enumeration is running and the simulated device is open, then posts every
        /// file under the same "files" field, each with its own file name, and returns the JSON
        /// array the service answers with.
        /// </summary>
        private async Task<List<JsonElement>> UploadAsync(params (string Name, byte[] Data)[] files)
        {
            await _service.PingAsync();
            MultipartFormDataContent form = ServiceFixture.DeviceForm();
            foreach (var file in files)
            {
                form.Add(ServiceFixture.FileContent(file.Data), "files", file.Name);
            }
            HttpResponseMessage response = await _service.Client.PostAsync("/api-v1/files/upload", form);
            return (await response.Content.ReadFromJsonAsync<List<JsonElement>>())!;
        }

        /// <summary>Posts FileName[i] (and FileSize[i]) with the device fields to a file route.</summary>
        private async Task<List<JsonElement>> PostFilesAsync(string route, params (string Name, int Size)[] files)
        {
            // The index in each field name pairs a file name with its size; sizes are sent as
            // text.
            MultipartFormDataContent form = ServiceFixture.DeviceForm();
            for (int i = 0; i < files.Length; i++)
            {
                form.Add(new StringContent(files[i].Name), $"FileName[{i}]");
                form.Add(new StringContent(files[i].Size.ToString()), $"FileSize[{i}]");
            }
            HttpResponseMessage response = await _service.Client.PostAsync(route, form);
            return (await response.Content.ReadFromJsonAsync<List<JsonElement>>())!;
        }

        /// <summary>
        /// The download route takes this key as the last segment of its path.
        /// </summary>
        private static string Key(JsonElement file) => file.GetProperty("downloadKey").GetString()!;

        [Fact]
        public async Task UploadedFilesAreListed()
        {
            // "two.txt" is 2500 zero bytes, so its listed size can be checked exactly.
            List<JsonElement> results = await UploadAsync(("one.txt", Encoding.UTF8.GetBytes("one")), ("two.txt", new byte[2500]));
            Assert.All(results, x => Assert.Equal("None", x.GetProperty("errorCodes").GetString()));

            // No test uploads readme.txt, yet the listing is expected to contain it.
            List<JsonElement> listing = (await _service.Client.GetFromJsonAsync<List<JsonElement>>(LISTING))!;
            Assert.Equal(2500u, listing.Single(x => x.GetProperty("fileName").GetString() == "two.txt").GetProperty("fileSize").GetUInt32());
            Assert.Contains(listing, x => x.GetProperty("fileName").GetString() == "readme.txt");
        }

        [Fact]
        public async Task DownloadsGiveTheFileOrAZipOfThem()
        {
            byte[] data = Encoding.UTF8.GetBytes("download me");
            await UploadAsync(("single.txt", data));

            // With one file the key's content is the raw file bytes, unchanged.
            List<JsonElement> single = await PostFilesAsync("/api-v1/files/download", ("single.txt", data.Length));
            Assert.Equal(data, await _service.Client.GetByteArrayAsync($"/api-v1/files/download/{Key(single[0])}"));

            // With two files the first result's key gives a zip archive whose entries follow the
            // order the names were posted in.
            List<JsonElement> both = await PostFilesAsync("/api-v1/files/download", ("single.txt", data.Length), ("readme.txt", 26));
            using var zip = new ZipArchive(new MemoryStream(await _service.Client.GetByteArrayAsync($"/api-v1/files/download/{Key(both[0])}")));
            Assert.Equal(new[] { "single.txt", "readme.txt" }, zip.Entries.Select(x => x.Name));
        }

        [Fact]
        public async Task ProgressFollowsTheCurrentFile()
        {
            // 40 * 1024 = 40960 bytes, large enough for the download to be observed part way
            // through.
            await UploadAsync(("progress.bin", new byte[40 * 1024]));
            // Left running so progress can be polled while the transfer is in flight.
            Task<List<JsonElement>> download = PostFilesAsync("/api-v1/files/download", ("progress.bin", 40 * 1024));
            JsonElement progress;
            // Repeats until a download key is present and progress has moved off 0; there is no
            // attempt limit, so the loop ends only once such a sample arrives.
            do
            {
                progress = await _service.Client.GetFromJsonAsync<JsonElement>($"/api-v1/files/progress?Guid={DEVICE_GUID}");
            }
            while (progress.GetProperty("downloadKey").ValueKind == JsonValueKind.Null || progress.GetProperty("progress").GetInt32() == 0);
            await download;

            // The mid-transfer sample must lie strictly between 0 and 100, while the same query
            // after the download finishes reports 100.
            Assert.InRange(progress.GetProperty("progress").GetInt32(), 1, 99);
            progress = await _service.Client.GetFromJsonAsync<JsonElement>($"/api-v1/files/progress?Guid={DEVICE_GUID}");
            Assert.Equal(100, progress.GetProperty("progress").GetInt32());
        }

        [Fact]
        public async Task DeleteRemovesFilesAndReportsMissingOnes()
        {
            await UploadAsync(("delete.txt", new byte[10]));
            // Sizes are 0 here; deleting the existing file is still expected to succeed.
            List<JsonElement> results = await PostFilesAsync("/api-v1/files/delete", ("delete.txt", 0), ("missing.txt", 0));

            Assert.Equal("None", results[0].GetProperty("errorCodes").GetString());
            // The missing file fails on its own: the first result stays None, and the failure
            // carries FileNotFound as its note.
            Assert.Equal("ControllerError", results[1].GetProperty("errorCodes").GetString());
            Assert.Equal("FileNotFound", results[1].GetProperty("errorNotes").GetString());
            Assert.DoesNotContain("delete.txt", await _service.Client.GetStringAsync(LISTING));
        }

        [Fact]
        public async Task CancelStopsTheRemainingFiles()
        {
            // 60 * 1024 = 61440 bytes keeps the first file transferring when the cancel arrives
            // about 400 ms later.
            await UploadAsync(("cancel.bin", new byte[60 * 1024]));
            Task<List<JsonElement>> download = PostFilesAsync("/api-v1/files/download", ("cancel.bin", 60 * 1024), ("readme.txt", 26));
            // The delay lets the download start before cancel is posted; cancel takes the device
            // identifier as a form field.
            await Task.Delay(400);
            (await _service.Client.PostAsync("/api-v1/files/cancel", new MultipartFormDataContent { { new StringContent(DEVICE_GUID), "Guid" } })).EnsureSuccessStatusCode();

            List<JsonElement> results = await download;
            // Every result, including readme.txt that comes after the file being transferred, is
            // expected to report Canceled.
            Assert.All(results, x => Assert.Equal("Canceled", x.GetProperty("errorCodes").GetString()));
        }

        [Fact]
        public async Task DeviceDatalogsBecomeACsvOfTheConfiguredNames()
        {
            await _service.PingAsync();
            // The configuration must be set first because the CSV header is built from its
            // parameter names.
            await _service.SetTestConfigurationAsync();
            List<JsonElement> results = await PostFilesAsync("/api-v1/files/datalog", ("datalog_001.dlg", 70));

            Assert.Equal("None", results.Last().GetProperty("errorCodes").GetString());
            string csv = await _service.Client.GetStringAsync($"/api-v1/files/download/{Key(results[0])}");
            // The header begins with Timestamp followed by the configured names in this order.
            Assert.StartsWith("Timestamp,Wind Speed,Firmware Build", csv);
        }

        /// <summary>
        /// Each case pairs a bad second file with text expected in the note: unreadable content
        /// names the file, a header column 99 where the good file has 1 is a configuration
        /// mismatch, and timestamps going back from 00:00:05 to 00:00:01 are reported as a
        /// powercycle.
        /// </summary>
        [Theory]
        [InlineData("garbage\n", "corrupt.dlg")]
        [InlineData("Timestamp,99\n2026-01-01T00:00:00Z,1\n", "do not match the current configuration")]
        [InlineData("Timestamp,1\n2026-01-01T00:00:05Z,1\n2026-01-01T00:00:01Z,2\n", "powercycle")]
        public async Task LocalDatalogErrorsAreNoted(string second, string note)
        {
            await _service.SetTestConfigurationAsync();
            var form = new MultipartFormDataContent
            {
                { ServiceFixture.FileContent(Encoding.UTF8.GetBytes("Timestamp,1\n2026-01-01T00:00:00Z,5\n")), "files", "good.dlg" },
                { ServiceFixture.FileContent(Encoding.UTF8.GetBytes(second)), "files", "corrupt.dlg" },
            };
            HttpResponseMessage response = await _service.Client.PostAsync("/api-v1/files/local-datalog", form);
            // Only the first result is read; it carries both the error code and the note.
            JsonElement csv = (await response.Content.ReadFromJsonAsync<List<JsonElement>>())![0];

            // One bad file is enough to mark the result CorruptDataLog even though the other file
            // is good.
            Assert.Equal("CorruptDataLog", csv.GetProperty("errorCodes").GetString());
            Assert.Contains(note, csv.GetProperty("errorNotes").GetString());
        }

        [Fact]
        public async Task MistakesAreRefused()
        {
            // An unknown serial number, a download form with no file names and a key holding an
            // escaped path all answer 400.
            MultipartFormDataContent unknownDevice = ServiceFixture.DeviceForm("NO-SUCH-DEVICE");
            unknownDevice.Add(new StringContent("readme.txt"), "FileName[0]");
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.PostAsync("/api-v1/files/download", unknownDevice)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.PostAsync("/api-v1/files/download", ServiceFixture.DeviceForm())).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.GetAsync("/api-v1/files/download/..%2F..%2Fetc")).StatusCode);
        }
    }
}
