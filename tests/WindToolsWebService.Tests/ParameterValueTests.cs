/*
 * Unit tests of the parameter value types without the web service: values are made from
 * descriptors with CreateStoreInstance, filled from raw bytes with Update and turned back into
 * bytes with GetBytes. A parser stub shows that a configuration the parser refuses cannot be
 * fetched afterwards.
 */
using PriraRen.Common;
using PriraRen.Parameters;
using PriraRen.Parser;

namespace WindToolsWebService.Tests
{
    /// <summary>The legacy parameter values: raw bytes in and out, numbers, options and struct checks.</summary>
    public class ParameterValueTests
    {
        /// <summary>
        /// Builds a struct descriptor with id 9 and name Pair; elements keep the order given, and
        /// that order is the order Update reads their bytes in.
        /// </summary>
        private static StructParameterDescriptor Struct(params ControllerParameterDescriptor[] elements)
        {
            var descriptor = new StructParameterDescriptor(9, "Pair");
            foreach (ControllerParameterDescriptor element in elements)
                descriptor.Elements.Add(element);
            return descriptor;
        }

        [Fact]
        public void EnumerationUpdateShowsTheOptionOfTheNumberRead()
        {
            var mode = new EnumerationParameterDescriptor(4, "Mode") { BaseTypeDescriptor = new NumericParameterDescriptor(NumericParameterType.Unsigned8Bit, 4, "Mode") };
            mode.AllowedValues.Add(new EnumerationParameterOption { Name = "Idle", Value = 0 });
            mode.AllowedValues.Add(new EnumerationParameterOption { Name = "Service", Value = 2 });
            ControllerParameter value = mode.CreateStoreInstance();

            // 7 matches no allowed option, so the text is empty; reading 2 gives the option name
            // "Service" and the raw number 2.
            value.Update(new byte[] { 7 }, 0);
            Assert.Equal("", value.GetValueString());
            value.Update(new byte[] { 2 }, 0);
            Assert.Equal(("Service", 2ul), (value.GetValueString(), (ulong)value.Value));
        }

        [Fact]
        public void NumericValueTakesAFloatingNumberAsTheScaledValue()
        {
            // With Scale 1 the value 12.5 is stored as 125, low byte first, giving the bytes 125,
            // 0.
            ControllerParameter speed = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 1, "Wind Speed") { Scale = 1, MaxValue = 500 }.CreateStoreInstance();

            speed.Value = 12.5;
            Assert.Equal(12.5m, speed.Value);
            Assert.Equal(new byte[] { 125, 0 }, speed.GetBytes());
        }

        [Fact]
        public void StructReadsFromTheOffsetAndGivesItsElementBytes()
        {
            ControllerParameter pair = Struct(new NumericParameterDescriptor(NumericParameterType.Unsigned8Bit, 10, "A"),
                new NumericParameterDescriptor(NumericParameterType.Unsigned8Bit, 11, "B")).CreateStoreInstance();

            // Offset 1 skips the 0xFF byte; Update returns 2, the bytes consumed by two 8-bit
            // elements, and the values become the decimals 1 and 2.
            Assert.Equal(2, pair.Update(new byte[] { 0xFF, 1, 2 }, 1));
            Assert.Equal(new object[] { 1m, 2m }, (List<object?>)pair.Value);
            Assert.Equal(new byte[] { 1, 2 }, pair.GetBytes());
        }

        [Fact]
        public void StructCheckReportsAStringOfTheWrongLength()
        {
            StructParameterDescriptor descriptor = Struct(new StringParameterDescriptor(12, "Site") { MaximumLength = 3 });
            ControllerParameter site = descriptor.CreateStoreInstance();

            // "North Ridge" is 11 characters against a maximum of 3, so Validate returns a
            // non-empty message.
            site.Value = new List<object?> { "North Ridge" };
            Assert.False(string.IsNullOrEmpty(descriptor.Validate(site)));
        }

        /// <summary>
        /// Parse always returns false, so no configuration is ever produced.
        /// </summary>
        private class RefusingParser : IConfigurationParser
        {
            public LegacyApplicationConfiguration ParsedConfiguration => null!;
            public bool Parse(object source) => false;
        }

        [Fact]
        public void ALoadThatTheParserRefusesStaysClosed()
        {
            var service = new FileConfigurationService(new RefusingParser());

            // The load reports false, and asking for the configuration then throws instead of
            // giving a value.
            Assert.False(service.LoadConfiguration("WindTool.jcf"));
            Assert.Throws<ControllerToolsException>(() => service.GetConfiguration());
        }
    }
}
