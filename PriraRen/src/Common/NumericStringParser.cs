/*
 * Turns a numeric literal string into a boxed integer of a chosen width and signedness.
 * GetNumericParseInfo trims the text and reads a two-character prefix to pick base 16, 2 or 10 and
 * the digits to convert. Parse then hands those digits to the matching System.Convert call. A
 * failure in either step comes out as an ArgumentException that quotes the input and keeps the
 * first exception as its inner exception.
 */
using System;

namespace PriraRen.Common
{
    public static class NumericStringParser
    {
        /// <summary>
        /// Result of prefix detection: the base for System.Convert, and the digits with the prefix
        /// removed and, for hex or binary, the underscores removed.
        /// </summary>
        public class ParseMetadata
        {
            public int Radix;
            public string? DigitsToParse;
        }

        public static ParseMetadata GetNumericParseInfo(string toParse)
        {
            var info = new ParseMetadata();

            try
            {
                var sanitized = toParse.Trim();

                string? prefix;
                // Inputs shorter than two characters after trimming, such as "7" or an empty
                // string, cannot carry a prefix and are taken as decimal.
                if (sanitized.Length >= 2)
                {
                    prefix = sanitized[..2];

                    switch (prefix)
                    {
                        case "0h":
                        case "0H":
                        case "0x":
                        case "0X":
                            info.Radix = 16;
                            info.DigitsToParse = sanitized[2..];
                            // Underscore separators are stripped only for prefixed bases. For
                            // example, " 0x_FF " becomes radix 16 with digits "FF", while a
                            // decimal "1_000" keeps its underscore and Convert rejects it with a
                            // FormatException.
                            info.DigitsToParse = info.DigitsToParse.Replace("_", "");
                            break;

                        case "0b":
                        case "0B":
                            info.Radix = 2;
                            info.DigitsToParse = sanitized[2..];
                            info.DigitsToParse = info.DigitsToParse.Replace("_", "");
                            break;

                        default:
                            info.Radix = 10;
                            info.DigitsToParse = sanitized;
                            break;
                    }
                }
                else
                {
                    info.Radix = 10;
                    info.DigitsToParse = sanitized;
                }
            }
            catch (Exception e) when(e is ArgumentOutOfRangeException or ArgumentException or FormatException or OverflowException)
            {
                throw new ArgumentException("Failed parsing input: '" + toParse + "'", e);
            }
            
            return info;
        }

        public static object? Parse(string toParse, int bitWidth, bool signed)
        {
            object? result;
            var parseInfo = GetNumericParseInfo(toParse);

            try
            {
                // For base 16 or 2, System.Convert reads the digits as a two's-complement bit
                // pattern, so "0xFF" with width 8 and signed gives -1 as an sbyte. Decimal digits
                // keep their written sign.
                if (signed)
                {
                    result = bitWidth switch
                    {
                        8 => Convert.ToSByte(parseInfo.DigitsToParse, parseInfo.Radix),
                        16 => Convert.ToInt16(parseInfo.DigitsToParse, parseInfo.Radix),
                        32 => Convert.ToInt32(parseInfo.DigitsToParse, parseInfo.Radix),
                        64 => Convert.ToInt64(parseInfo.DigitsToParse, parseInfo.Radix),
                        _ => throw new ArgumentException("Unknown bit width '" + bitWidth.ToString() + "'"),
                    };
                }
                else
                {
                    result = bitWidth switch
                    {
                        8 => Convert.ToByte(parseInfo.DigitsToParse, parseInfo.Radix),
                        16 => Convert.ToUInt16(parseInfo.DigitsToParse, parseInfo.Radix),
                        32 => Convert.ToUInt32(parseInfo.DigitsToParse, parseInfo.Radix),
                        64 => Convert.ToUInt64(parseInfo.DigitsToParse, parseInfo.Radix),
                        _ => throw new ArgumentException("Unknown bit width '" + bitWidth.ToString() + "'"),
                    };
                }
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException or ArgumentException or FormatException or OverflowException)
            {
                // Widths other than 8, 16, 32 or 64 also end up here, because their
                // ArgumentException is raised inside the try and is rewrapped with the input text.
                throw new ArgumentException("Failed parsing input: '" + toParse + "'", e);
            }

            // The boxed type follows width and sign; for example, width 16 unsigned gives a
            // ushort, so callers must unbox to that exact type.
            return result;

        }

    }
}
