/*
 * Drives the parameter routes over JSON with the test configuration loaded: values are set and
 * read by id on controller index 0, checked against their descriptors, polled, exported to a file
 * and imported again. Replies use PascalCase property names such as Value, Success and Message.
 * The service and its parameter values are shared, so tests that check values first set known ones
 * themselves.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace WindToolsWebService.Tests
{
    [Collection(ServiceCollection.NAME)]
    public class ParametersTests
    {
        private readonly ServiceFixture _service;

        public ParametersTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Request model with the parameter id on controller index 0 and an optional value, left
        /// null for reads.
        /// </summary>
        private static object Model(uint id, object? value = null) => new { ParameterId = new { Id = id, ControllerIndex = 0 }, Value = value };

        private async Task<List<JsonElement>> PostAsync(string route, params object[] models)
        {
            HttpResponseMessage response = await _service.Client.PostAsJsonAsync(route, models);
            return JsonSerializer.Deserialize<List<JsonElement>>(await response.Content.ReadAsStringAsync())!;
        }

        private async Task<List<string>> GetValuesAsync(params uint[] ids)
        {
            List<JsonElement> results = await PostAsync("/api-v1/parameters/get", ids.Select(x => Model(x)).ToArray());
            // Each value is taken as its JSON text, so numbers appear as the service writes them,
            // for example "10.0" or "1".
            return results.Select(x => x.GetProperty("Value").ToString()).ToList();
        }

        private async Task<HttpResponseMessage> ImportAsync(string fileName, string content)
        {
            var form = new MultipartFormDataContent { { ServiceFixture.FileContent(Encoding.UTF8.GetBytes(content)), "file", fileName } };
            return await _service.Client.PostAsync("/api-v1/parameters/import", form);
        }

        [Fact]
        public async Task SetValuesAreReadBack()
        {
            await _service.PingAsync();
            await _service.SetTestConfigurationAsync();
            // Id 3 takes "On" and reads back as "True", and id 4 takes the option name "Run" and
            // reads back as its number "1".
            List<JsonElement> results = await PostAsync("/api-v1/parameters/set", Model(1, 42.5), Model(2, "North Ridge"), Model(3, "On"), Model(4, "Run"));

            Assert.All(results, x => Assert.True(x.GetProperty("Success").GetBoolean()));
            Assert.Equal(new[] { "42.5", "North Ridge", "True", "1" }, await GetValuesAsync(1, 2, 3, 4));
        }

        [Fact]
        public async Task ValuesBreakingTheirDescriptorAreRefused()
        {
            await _service.PingAsync();
            await _service.SetTestConfigurationAsync();
            // Known values are set first so the refused writes can be shown to leave them
            // unchanged.
            await PostAsync("/api-v1/parameters/set", Model(1, 10), Model(2, "Site"), Model(4, "Idle"));
            // Every one of these writes is expected to fail with a message; afterwards 10, "Site"
            // and "Idle" still read back as "10.0", "Site" and "0".
            List<JsonElement> results = await PostAsync("/api-v1/parameters/set", Model(1, 500.5), Model(2, "A site name far too long"), Model(5, 3), Model(4, 7), Model(3, "maybe"));

            Assert.All(results, x => Assert.False(x.GetProperty("Success").GetBoolean()));
            Assert.All(results, x => Assert.NotEmpty(x.GetProperty("Message").GetString()!));
            Assert.Equal(new[] { "10.0", "Site", "0" }, await GetValuesAsync(1, 2, 4));
        }

        [Fact]
        public async Task PollingReadsTheRequestedValues()
        {
            await _service.PingAsync();
            await _service.SetTestConfigurationAsync();
            (await _service.Client.PostAsync("/api-v1/parameters/poll/start", null)).EnsureSuccessStatusCode();
            // Polling is started before the poll values are set, and the value set here is what
            // the poll later reports for id 1.
            await PostAsync("/api-v1/parameters/poll/set-values", Model(1, 77));

            List<JsonElement> polled = new List<JsonElement>();
            // Retries up to 50 times, 50 ms apart, until the poll returns both requested values;
            // polling is stopped before the assertions so later tests do not find it running even
            // if they fail.
            for (int i = 0; i < 50 && polled.Count < 2; i++)
            {
                polled = await PostAsync("/api-v1/parameters/poll/get", Model(1), Model(2));
                await Task.Delay(50);
            }
            (await _service.Client.PostAsync("/api-v1/parameters/poll/stop", null)).EnsureSuccessStatusCode();

            Assert.Equal(2, polled.Count);
            Assert.Equal(77m, polled[0].GetProperty("Value").GetDecimal());
        }

        [Fact]
        public async Task ExportedParametersImportBack()
        {
            await _service.PingAsync();
            await _service.SetTestConfigurationAsync();
            await PostAsync("/api-v1/parameters/set", Model(1, 33), Model(2, "Exported"));
            // The export answers with a DownloadKey under DownloadFile, and the exported text is
            // fetched through the files download route.
            HttpResponseMessage response = await _service.Client.PostAsJsonAsync("/api-v1/parameters/export", new[] { Model(1), Model(2) });
            JsonElement export = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync());
            string file = await _service.Client.GetStringAsync($"/api-v1/files/download/{export.GetProperty("DownloadFile").GetProperty("DownloadKey").GetString()}");

            // The values are changed so the import has something to restore.
            await PostAsync("/api-v1/parameters/set", Model(1, 1), Model(2, "Changed"));
            (await ImportAsync("parameters.json", file)).EnsureSuccessStatusCode();
            Assert.Equal(new[] { "33.0", "Exported" }, await GetValuesAsync(1, 2));
        }

        /// <summary>
        /// A .txt name, unparsable JSON, and a list whose first entry names id 99 are all refused;
        /// in the last case the valid entry for id 2 must not be applied either, so a refused
        /// import changes nothing.
        /// </summary>
        [Theory]
        [InlineData("parameters.txt", "[]")]
        [InlineData("parameters.json", "{ not json")]
        [InlineData("parameters.json", "[{\"ParameterId\":{\"Id\":99,\"ControllerIndex\":0},\"Value\":1},{\"ParameterId\":{\"Id\":2,\"ControllerIndex\":0},\"Value\":\"Imported\"}]")]
        public async Task BadImportsChangeNothing(string fileName, string content)
        {
            await _service.PingAsync();
            await _service.SetTestConfigurationAsync();
            await PostAsync("/api-v1/parameters/set", Model(2, "Kept"));

            Assert.Equal(HttpStatusCode.BadRequest, (await ImportAsync(fileName, content)).StatusCode);
            Assert.Equal(new[] { "Kept" }, await GetValuesAsync(2));
        }
    }
}
