using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace WindToolsWebService.Tests
{
    /// <summary>
    /// One running service for every test: the devices are simulated once per process, so the
    /// tests share them and run one after another.
    /// </summary>
    public class ServiceFixture : WebApplicationFactory<Program>
    {
        public const string SERIAL_DEVICE_NAME = "WindTool Controller";
        public const string SERIAL_DEVICE_SERIAL = "WTC-1001";

        public HttpClient Client => _client ??= CreateClient();
        private HttpClient? _client;

        /// <summary>Keeps enumeration running and the simulated devices reopened.</summary>
        public async Task PingAsync()
        {
            (await Client.GetAsync("/api-v1/ping")).EnsureSuccessStatusCode();
            await Client.GetAsync("/api-v1/all-serial-enumeration");
        }

        /// <summary>The form fields that name the serial master device.</summary>
        public static MultipartFormDataContent DeviceForm(string serialNumber = SERIAL_DEVICE_SERIAL, string deviceName = SERIAL_DEVICE_NAME, string connectionType = "Serial")
        {
            return new MultipartFormDataContent
            {
                { new StringContent(serialNumber), "SerialNumber" },
                { new StringContent(deviceName), "DeviceName" },
                { new StringContent(connectionType), "ConnectionType" },
            };
        }

        public static ByteArrayContent FileContent(byte[] data) => new ByteArrayContent(data);

        /// <summary>Converts the test .jcf and makes it the current configuration.</summary>
        public async Task SetTestConfigurationAsync()
        {
            var form = new MultipartFormDataContent
            {
                { FileContent(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TestData", "WindTool.jcf"))), "file", "WindTool.jcf" }
            };
            (await Client.PostAsync("/api-v1/configs/convert", form)).EnsureSuccessStatusCode();
            (await Client.PostAsJsonAsync("/api-v1/configs/set", new { ConfigName = "WindTool", Version = "1.0.0" })).EnsureSuccessStatusCode();
        }
    }

    [CollectionDefinition(NAME)]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
        public const string NAME = "Service";
    }
}
