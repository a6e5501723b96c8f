/*
 * Checks the plain service routes: the root page, ping, the version report and the log level, the
 * last read both through the route and from the registered logger's level switch.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WindToolsWebService.Tests
{
    [Collection(ServiceCollection.NAME)]
    public class PagesTests
    {
        private readonly ServiceFixture _service;

        public PagesTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task RootServesThePage()
        {
            HttpResponseMessage response = await _service.Client.GetAsync("/");
            // Only the media type is compared, so a charset parameter in the header does not
            // affect the result.
            Assert.Equal("text/html", response.Content.Headers.ContentType!.MediaType);
            Assert.Contains("WindToolsWebService", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PingAnswersOk()
        {
            Assert.Equal(HttpStatusCode.OK, (await _service.Client.GetAsync("/api-v1/ping")).StatusCode);
        }

        [Fact]
        public async Task VersionNamesTheServiceVersion()
        {
            JsonElement version = await _service.Client.GetFromJsonAsync<JsonElement>("/api-v1/version");
            // The reported version must equal the version of the assembly that holds Program.
            Assert.Equal(typeof(Program).Assembly.GetName().Version!.ToString(), version.GetProperty("version").GetString());
        }

        [Fact]
        public async Task LogLevelChangesTheLiveLevel()
        {
            (await _service.Client.PostAsJsonAsync("/api-v1/log-level", new { LogLevel = "Debug" })).EnsureSuccessStatusCode();
            JsonElement level = await _service.Client.GetFromJsonAsync<JsonElement>("/api-v1/log-level");
            Assert.Equal("Debug", level.GetProperty("logLevel").GetString());
            // Reading the provider's level switch shows the route changes the running logger, not
            // only the reported value; the level is set back to Information afterwards because
            // later tests share the service.
            var provider = (Common.Tools.SerilogProvider)_service.Services.GetService(typeof(Common.Tools.ILogProvider))!;
            Assert.Equal(Serilog.Events.LogEventLevel.Debug, provider.LevelSwitch.MinimumLevel);
            (await _service.Client.PostAsJsonAsync("/api-v1/log-level", new { LogLevel = "Information" })).EnsureSuccessStatusCode();
        }
    }
}
