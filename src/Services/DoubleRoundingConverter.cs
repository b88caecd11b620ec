/*
 * Writes doubles to JSON rounded to four decimals and reads them back unchanged.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MibeFen.Services
{
	public class DoubleRoundingConverter : JsonConverter<double>
	{
		public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			return reader.GetDouble();
		}

		public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
		{
			// Decimal rounding defaults to round-half-to-even: 0.12345 is written as 0.1234.
			writer.WriteNumberValue(Math.Round((decimal)value, 4));
		}
	}
}
