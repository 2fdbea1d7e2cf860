/*
 * Defines the JSON converter for the three movement modes (the enum stands in Enums.cs). A read accepts a
 * case-insensitive name or a defined number and turns anything else into BesideDock; a write
 * always emits the name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CompanionDock;

// Reads the mode by name, or by value for a config written before it was
// changed to a string. Anything else keeps the default rather than failing
// the whole read.
public sealed class MovementModeConverter : JsonConverter<MovementMode>
{
	/// <summary>
	/// Lets a JSON null reach Read, where it falls through to Skip and becomes BesideDock.
	/// </summary>
	public override bool HandleNull => true;

	public override MovementMode Read(
		ref Utf8JsonReader reader, Type type,
		JsonSerializerOptions options)
	{
		// IsDefined rejects numeric strings that parse but match no mode, such as "7".
		if (reader.TokenType == JsonTokenType.String &&
			Enum.TryParse(reader.GetString(), true, out MovementMode value) &&
			Enum.IsDefined(value))
		{
			return value;
		}
		if (reader.TokenType == JsonTokenType.Number &&
			reader.TryGetInt32(out var number) &&
			Enum.IsDefined((MovementMode)number))
		{
			return (MovementMode)number;
		}
		// Skip consumes the whole value, even an object or array, so reading goes on at the next
		// property.
		reader.Skip();
		return MovementMode.BesideDock;
	}

	public override void Write(
		Utf8JsonWriter writer, MovementMode value,
		JsonSerializerOptions options) =>
		writer.WriteStringValue(value.ToString());
}
