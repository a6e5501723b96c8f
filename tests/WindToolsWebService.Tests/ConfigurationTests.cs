/*
 * Tests configuration handling in two ways. Over HTTP, it covers converting uploaded .jcf XML into
 * stored configurations, making one current, exporting, importing and serving config images.
 * Directly, without HTTP, it runs XmlConfigurationParser, AppConfigConverter.FromLegacy and
 * NumericStringParser. TestJcf is the sample configuration copied beside the test assembly, and
 * Jcf wraps single-parameter snippets into minimal documents for the converter cases. Tests that
 * need WindTool 1.0.0 as the current configuration call SetTestConfigurationAsync first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JcaController.Parameters;
using PriraRen.Common;
using PriraRen.Converter;
using PriraRen.Parser;

namespace WindToolsWebService.Tests
{
    [Collection(ServiceCollection.NAME)]
    public class ConfigurationTests
    {
        /// <summary>
        /// Read once when the class is first used; if the file is missing, the type initializer
        /// fails and so does every test in the class.
        /// </summary>
        private static readonly string TestJcf = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TestData", "WindTool.jcf"));
        private readonly ServiceFixture _service;

        public ConfigurationTests(ServiceFixture service)
        {
            _service = service;
        }

        private async Task<JsonElement> PostFileAsync(string route, string content, string fileName)
        {
            var form = new MultipartFormDataContent { { ServiceFixture.FileContent(Encoding.UTF8.GetBytes(content)), "file", fileName } };
            HttpResponseMessage response = await _service.Client.PostAsync(route, form);
            // Requires HTTP 200 before parsing, so the refusals these tests expect show up as
            // Success false with a Message, not as error statuses.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private async Task<bool> IsListedAsync(string name, string version)
        {
            JsonElement all = JsonDocument.Parse(await _service.Client.GetStringAsync("/api-v1/configs/info/all")).RootElement;
            // A listing matches only when both name and version are equal to the given strings.
            return all.EnumerateArray().Any(x => x.GetProperty("ConfigName").GetString() == name && x.GetProperty("Version").GetString() == version);
        }

        /// <summary>A minimal .jcf with the given parameters in one category.</summary>
        private static string Jcf(string parameters) =>
            $"<controllerToolsConfiguration id=\"{Guid.NewGuid()}\" name=\"Rule\"><parameters><category name=\"C\">{parameters}</category></parameters></controllerToolsConfiguration>";

        private static ApplicationConfiguration ConvertJcf(string jcf)
        {
            var parser = new XmlConfigurationParser();
            parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(jcf)));
            // Asserts that the conversion reports success, so a failed conversion stops the test
            // here instead of as a null reference later.
            Assert.True(AppConfigConverter.FromLegacy(parser.ParsedConfiguration, out ApplicationConfiguration? appConfig));
            return appConfig!;
        }

        [Fact]
        public async Task ConvertAddsTheConfiguration()
        {
            JsonElement model = await PostFileAsync("/api-v1/configs/convert", TestJcf, "WindTool.jcf");
            Assert.True(model.GetProperty("Success").GetBoolean());
            Assert.Equal("WindTool_Logo.png", model.GetProperty("ImageName").GetString());
            Assert.True(await IsListedAsync("WindTool", "1.0.0"));
        }

        [Fact]
        public async Task ConvertTakesANamespacedRootAndCommentsInDataLogging()
        {
            // Adds a default xmlns on the root and inserts a dataLogging block after dataPages,
            // with an XML comment before its logOption. Conversion is still expected to succeed.
            string jcf = TestJcf.Replace("<controllerToolsConfiguration ", "<controllerToolsConfiguration xmlns=\"urn:windtools\" ")
                .Replace("</dataPages>", "</dataPages><dataLogging><!-- position --><logOption option=\"GPS\" latitude=\"1\" longitude=\"2\" SOG=\"3\"/></dataLogging>");
            JsonElement model = await PostFileAsync("/api-v1/configs/convert", jcf, "WindTool.jcf");
            Assert.True(model.GetProperty("Success").GetBoolean(), model.GetProperty("Message").GetString());
        }

        [Fact]
        public async Task SetMakesTheConfigurationCurrent()
        {
            await _service.SetTestConfigurationAsync();
            JsonElement current = JsonDocument.Parse(await _service.Client.GetStringAsync("/api-v1/configs/current")).RootElement;
            // Ids are sorted before comparing, so the order the service lists parameters in does
            // not matter, only that exactly ids 1 to 5 are present.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, current.GetProperty("Parameters").EnumerateArray()
                .Select(x => x.GetProperty("Description").GetProperty("ParameterId").GetProperty("Id").GetInt32()).Order());
            JsonElement info = JsonDocument.Parse(await _service.Client.GetStringAsync("/api-v1/configs/info/current")).RootElement;
            Assert.Equal("WindTool", info.GetProperty("ConfigName").GetString());

            // Asking for an unknown configuration name gets HTTP 400.
            HttpResponseMessage unknown = await _service.Client.PostAsJsonAsync("/api-v1/configs/set", new { ConfigName = "NoSuchConfig", Version = "1.0.0" });
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        }

        [Fact]
        public async Task ExportGivesTheFileAsAttachment()
        {
            await _service.SetTestConfigurationAsync();
            HttpResponseMessage response = await _service.Client.GetAsync("/api-v1/configs/export/WindTool/1.0.0");
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition!.DispositionType);
            // The attachment name is expected as name, "_V" and version, here
            // WindTool_V1.0.0.json.
            Assert.Equal("WindTool_V1.0.0.json", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("WindTool", JsonNode.Parse(await response.Content.ReadAsStringAsync())!["Name"]!.GetValue<string>());

            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.GetAsync("/api-v1/configs/export/WindTool/9.9.9")).StatusCode);
        }

        [Fact]
        public async Task ImportListsTheEditedExport()
        {
            await _service.SetTestConfigurationAsync();
            JsonNode exported = JsonNode.Parse(await _service.Client.GetStringAsync("/api-v1/configs/export/WindTool/1.0.0"))!;
            // Changing Name and Version makes the import a new listing entry instead of a copy of
            // the existing WindTool 1.0.0.
            exported["Name"] = "WindToolImported";
            exported["Version"] = "2.0.0";
            Assert.True((await PostFileAsync("/api-v1/configs/import", exported.ToJsonString(), "imported.json")).GetProperty("Success").GetBoolean());
            Assert.True(await IsListedAsync("WindToolImported", "2.0.0"));

            // JSON with no configuration fields still gets HTTP 200, but Success is false and the
            // Message says why.
            JsonElement refused = await PostFileAsync("/api-v1/configs/import", "{\"Devices\": []}", "other.json");
            Assert.False(refused.GetProperty("Success").GetBoolean());
            Assert.Contains("not a configuration", refused.GetProperty("Message").GetString());
        }

        [Fact]
        public async Task ConfigImageServesTheLogoAndStaysInItsFolder()
        {
            await _service.SetTestConfigurationAsync();
            HttpResponseMessage logo = await _service.Client.GetAsync("/config-images/WindTool_Logo.png");
            Assert.Equal("image/png", logo.Content.Headers.ContentType!.MediaType);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await logo.Content.ReadAsByteArrayAsync()).Take(4));

            // The encoded path decodes to ../../appsettings.json and gets HTTP 400 instead of a
            // file from outside the image folder.
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.GetAsync("/config-images/..%2F..%2Fappsettings.json")).StatusCode);
        }

        /// <summary>Mistakes in an uploaded .jcf are refused with the reason, and nothing is written.</summary>
        [Theory]
        [InlineData(" id=\"6f1c2b9e-3d4a-4c5b-9e8f-1a2b3c4d5e6f\"", "", "id attribute of the configuration is missing")]
        [InlineData("name=\"WindTool\"", "name=\"../WindTool\"", "no usable configuration name")]
        [InlineData("<companyLogo backColor=\"255,255,255\">", "<companyLogo backColor=\"255,255,255\">!", "Base-64")]
        public async Task ConvertRefusesABadJcf(string find, string replace, string reason)
        {
            // Replace changes every occurrence of find. Row one removes the id attribute with its
            // leading space, row two puts a path part into the name, and row three appends "!" to
            // the logo data so it is no longer valid Base-64.
            JsonElement model = await PostFileAsync("/api-v1/configs/convert", TestJcf.Replace(find, replace), "Bad.jcf");
            Assert.False(model.GetProperty("Success").GetBoolean());
            Assert.Contains(reason, model.GetProperty("Message").GetString());
        }

        [Fact]
        public async Task ConvertNeedsAJcfFile()
        {
            var form = new MultipartFormDataContent { { ServiceFixture.FileContent(Encoding.UTF8.GetBytes(TestJcf)), "file", "WindTool.xml" } };
            // The content is the valid TestJcf, so the HTTP 400 here comes from the .xml file name
            // alone.
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.PostAsync("/api-v1/configs/convert", form)).StatusCode);
        }

        [Theory]
        [InlineData("<a/>", "Missing root configuration node")]
        [InlineData("<a><controllerToolsConfiguration/><controllerToolsConfiguration/></a>", "Too many root nodes")]
        [InlineData("<controllerToolsConfiguration id=\"6f1c2b9e-3d4a-4c5b-9e8f-1a2b3c4d5e6f\"><parameters/><parameters/></controllerToolsConfiguration>", "Duplicate parameters section")]
        [InlineData("<controllerToolsConfiguration id=\"6f1c2b9e-3d4a-4c5b-9e8f-1a2b3c4d5e6f\"><dataPages><page><dataPoint label=\"x\"/></page></dataPages></controllerToolsConfiguration>", "Missing parameter identifier")]
        public void ParserRefusesMalformedConfigurations(string xml, string message)
        {
            // ThrowsAny also accepts types derived from InvalidConfigurationException.
            var error = Assert.ThrowsAny<InvalidConfigurationException>(() => new XmlConfigurationParser().Parse(new MemoryStream(Encoding.UTF8.GetBytes(xml))));
            Assert.Contains(message, error.Message);
        }

        /// <summary>A scale gives a Number with decimal places; limits keep their sign, and a limit too wide for the type keeps the type's range.</summary>
        [Theory]
        [InlineData("type=\"Unsigned16Bit\" scale=\"1\" minValue=\"0\" maxValue=\"500\"", ParameterType.Number, 1u, 0, 500, typeof(ushort))]
        [InlineData("type=\"Signed16Bit\" minValue=\"-40\" maxValue=\"85\"", ParameterType.Integer, 0u, -40, 85, typeof(short))]
        [InlineData("type=\"Unsigned8Bit\" minValue=\"-1\" maxValue=\"300\"", ParameterType.Integer, 0u, 0, 255, typeof(byte))]
        public void ConverterMapsNumericParameters(string attributes, ParameterType type, uint decimalPlaces, int min, int max, Type objectType)
        {
            ParameterDescriptor numeric = ConvertJcf(Jcf($"<parameter id=\"7\" name=\"N\" {attributes}/>")).Parameters.Single().Description;
            // All five properties are compared as one tuple, so a failure shows every value at
            // once. Min and max are cast to decimal? so the element types match the descriptor's.
            // In row three, limits of -1 and 300 for an 8-bit unsigned parameter come out as 0 and
            // 255, the range of byte.
            Assert.Equal((type, decimalPlaces, (decimal?)min, (decimal?)max, objectType), (numeric.ParameterType, numeric.DecimalPlaces, numeric.MinValue, numeric.MaxValue, numeric.ObjectType));
        }

        [Fact]
        public void ConverterMapsStringBooleanAndEnumerationParameters()
        {
            Dictionary<string, ParameterDescriptor> parameters = ConvertJcf(TestJcf).Parameters.ToDictionary(x => x.Description.Name, x => x.Description);
            // From TestJcf: Site Name is a String of 1 to 16 characters, and Brake Enabled maps to
            // bool with On and Off labels.
            Assert.Equal((ParameterType.String, 1u, 16u, typeof(string)), (parameters["Site Name"].ParameterType, parameters["Site Name"].MinLength, parameters["Site Name"].MaxLength, parameters["Site Name"].ObjectType));
            Assert.Equal(("On", "Off", typeof(bool)), (parameters["Brake Enabled"].OnLabel, parameters["Brake Enabled"].OffLabel, parameters["Brake Enabled"].ObjectType));
            ParameterDescriptor mode = parameters["Mode"];
            Assert.Equal((ParameterType.Integer, typeof(byte)), (mode.ParameterType, mode.ObjectType));
            // The allowed values must come out in this order, as name=value pairs.
            Assert.Equal(new[] { "Idle=0", "Run=1", "Service=2" }, mode.AllowedValues!.Select(x => $"{x.Name}={x.Value}"));
        }

        /// <summary>Each category becomes a page under its parent; only the data pages sit under "Live Data".</summary>
        [Fact]
        public void ConverterMapsCategoriesAndDataPages()
        {
            List<ApplicationParameterConfig> configs = ConvertJcf(TestJcf).Configs;
            // Each entry is written as PageType/ParentCategory/Category/ids, and the order is
            // checked too. Tracing it: the root "Parameters" page has no parent and no parameters,
            // Operation under it holds id 5, Advanced under Operation holds ids 1 to 4, "Live
            // Data" is the root of the data pages, and Overview under it holds ids 1 and 5.
            Assert.Equal(new[] { "Parameter//Parameters/", "Parameter/Parameters/Operation/5", "Parameter/Operation/Advanced/1,2,3,4", "Page//Live Data/", "Page/Live Data/Overview/1,5" },
                configs.Select(x => $"{x.PageType}/{x.ParentCategory}/{x.Category}/{string.Join(",", x.Parameters.Select(p => p.Id))}"));
        }

        /// <summary>Hex and binary digits are read as two's complement of the width.</summary>
        [Theory]
        [InlineData("0x1F", 8, false, "31")]
        [InlineData(" 0b1010_0101 ", 8, false, "165")]
        [InlineData("0xFF", 8, true, "-1")]
        [InlineData("-12", 16, true, "-12")]
        [InlineData("0H10", 64, false, "16")]
        public void NumericStringParserReadsPrefixesAndWidths(string text, int bitWidth, bool signed, string expected)
        {
            // Row three: 0xFF is 255, and read as a signed 8-bit value it is 255 − 256 = −1. Row
            // two shows that surrounding spaces and an underscore separator are accepted in binary
            // digits.
            Assert.Equal(expected, NumericStringParser.Parse(text, bitWidth, signed)!.ToString());
        }

        [Theory]
        [InlineData("1_000", 16, false)]
        [InlineData("-1", 8, false)]
        [InlineData("0x100", 8, false)]
        [InlineData("0x-1", 32, true)]
        [InlineData("5", 12, true)]
        public void NumericStringParserRefusesBadInput(string text, int bitWidth, bool signed)
        {
            // The expected refusals are: an underscore in a decimal number, a negative value for
            // an unsigned type, 0x100 (256) for 8 bits, a sign placed after the hex prefix, and a
            // width of 12.
            Assert.Throws<ArgumentException>(() => NumericStringParser.Parse(text, bitWidth, signed));
        }
    }
}
