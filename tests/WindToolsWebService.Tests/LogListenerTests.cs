/*
 * Starts the UDP log listener, sends datagrams of the form device name|serial|connection
 * type|message to local port 15000, and reads them back for one device through the Get route,
 * filtered by a timestamp. The test checks that another device's messages are kept apart, that a
 * timestamp a minute ahead yields nothing and that Stop drops what was kept.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WindToolsWebService.Tests
{
    [Collection(ServiceCollection.NAME)]
    public class LogListenerTests
    {
        private readonly ServiceFixture _service;

        public LogListenerTests(ServiceFixture service)
        {
            _service = service;
        }

        private Task<List<JsonElement>?> GetLogsAsync(DateTime since)
        {
            return _service.Client.GetFromJsonAsync<List<JsonElement>>(
                $"/api-v1/LogListener/Get?DeviceName=WindTool%20Controller&SerialNumber=WTC-1001&ConnectionType=Serial&TimeStamp={Uri.EscapeDataString(since.ToString("O"))}");
        }

        [Fact]
        public async Task ListenerKeepsEachDevicesLogsUntilStopped()
        {
            (await _service.Client.PostAsync("/api-v1/LogListener/Start", null)).EnsureSuccessStatusCode();
            // Taken before sending, so all three datagrams are newer than this filter.
            DateTime start = DateTime.Now;
            using (var sender = new UdpClient())
            {
                foreach (string datagram in new[] { "WindTool Controller|WTC-1001|Serial|motor started", "WindTool Gateway|WTG-3001|TCP|link up", "WindTool Controller|WTC-1001|Serial|speed 12" })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(datagram);
                    await sender.SendAsync(bytes, bytes.Length, "127.0.0.1", 15000);
                }
            }
            // UDP sends are not acknowledged, so this polls up to 50 times, 20 ms apart (about one
            // second), until both controller messages are stored.
            for (int i = 0; i < 50 && (await GetLogsAsync(start))!.Count < 2; i++)
            {
                await Task.Delay(20);
            }

            Assert.Equal(new[] { "motor started", "speed 12" }, (await GetLogsAsync(start))!.Select(x => x.GetProperty("message").GetString()));
            Assert.Empty((await GetLogsAsync(DateTime.Now.AddMinutes(1)))!);

            (await _service.Client.PostAsync("/api-v1/LogListener/Stop", null)).EnsureSuccessStatusCode();
            Assert.Empty((await GetLogsAsync(start))!);
        }
    }
}
