/*
 * Covers the firmware and terminal routes for the simulated devices. Reprogramming posts an image
 * for the default serial device while the progress route is polled, and afterwards the image the
 * simulated connection received is compared with the one sent. The terminal route disconnects a
 * serial device to hand its port over, and for a TCP device answers with host and port.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JcaController.Communication;

namespace WindToolsWebService.Tests
{
    [Collection(ServiceCollection.NAME)]
    public class ReprogrammingTests
    {
        /// <summary>
        /// Same device identifier the file tests use, passed to the progress route as Guid.
        /// </summary>
        private const string PROGRESS = "/api-v1/reprogram/progress?Guid=WindTool ControllerWTC-1001Serial4800562.1.0";
        private readonly ServiceFixture _service;

        public ReprogrammingTests(ServiceFixture service)
        {
            _service = service;
        }

        private Task<HttpResponseMessage> ReprogramAsync(byte[] image)
        {
            MultipartFormDataContent form = ServiceFixture.DeviceForm();
            form.Add(ServiceFixture.FileContent(image), "file", "firmware.bin");
            return _service.Client.PostAsync("/api-v1/reprogram", form);
        }

        /// <summary>
        /// Finds the simulated connection whose serial number is the fixture's serial device, to
        /// inspect what it received.
        /// </summary>
        private static DeviceConnection SerialDevice => DeviceConnection.Simulated.First(x => x.DeviceInformation.SerialNumber == ServiceFixture.SERIAL_DEVICE_SERIAL);

        [Fact]
        public async Task ReprogramReportsProgressAndStoresTheImage()
        {
            await _service.PingAsync();
            byte[] image = { 1, 2, 3, 4 };
            // Left running so progress can be sampled while the image is sent.
            Task<HttpResponseMessage> reprogram = ReprogramAsync(image);
            var messages = new HashSet<string>();
            // Collects each distinct message seen, one query every 50 ms, until the request
            // completes.
            while (!reprogram.IsCompleted)
            {
                JsonElement status = await _service.Client.GetFromJsonAsync<JsonElement>(PROGRESS);
                messages.Add(status.GetProperty("message").GetString() ?? "");
                await Task.Delay(50);
            }

            Assert.True((await (await reprogram).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
            Assert.Contains("Reprogramming...", messages);
            Assert.Equal(image, SerialDevice.FirmwareImage);
            JsonElement after = await _service.Client.GetFromJsonAsync<JsonElement>(PROGRESS);
            // Once reprogramming is over, the progress message is null again.
            Assert.Equal(JsonValueKind.Null, after.GetProperty("message").ValueKind);
        }

        [Fact]
        public async Task ReprogramMistakesAreRefused()
        {
            await _service.PingAsync();
            // An empty image gets a reply with success false, while a form without a file and a
            // progress query without Guid are rejected with 400.
            Assert.False((await (await ReprogramAsync(Array.Empty<byte>())).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.PostAsync("/api-v1/reprogram", ServiceFixture.DeviceForm())).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.GetAsync("/api-v1/reprogram/progress")).StatusCode);
        }

        [Fact]
        public async Task TerminalReleasesTheSerialPortOrNamesTheTcpAddress()
        {
            await _service.PingAsync();
            // For a serial device the reply names the simulated port, and the device is
            // disconnected so it drops out of the device list.
            HttpResponseMessage serial = await _service.Client.PostAsync("/api-v1/terminal", ServiceFixture.DeviceForm());
            Assert.Equal("SIM-COM1", (await serial.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("puttyAddress").GetString());
            Assert.True(SerialDevice.DisconnectReceived);
            Assert.DoesNotContain(ServiceFixture.SERIAL_DEVICE_SERIAL, await _service.Client.GetStringAsync("/api-v1/devices"));

            HttpResponseMessage tcp = await _service.Client.PostAsync("/api-v1/terminal", ServiceFixture.DeviceForm("WTG-3001", "WindTool Gateway", "TCP"));
            Assert.Equal("127.0.0.1:2001", (await tcp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("puttyAddress").GetString());
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.PostAsync("/api-v1/terminal", ServiceFixture.DeviceForm("NO-SUCH-DEVICE"))).StatusCode);
            // Pings again so enumeration reopens the serial device released above for the tests
            // that follow.
            await _service.PingAsync();
        }
    }
}
