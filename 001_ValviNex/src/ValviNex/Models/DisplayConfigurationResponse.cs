/*
 * Immutable records that Newtonsoft.Json fills from a display-layout payload: one overall mode and
 * canvas size, plus one entry per screen. Each field is mapped by the camelCase name in its
 * JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace ValviNex.Models
{
    public sealed record DisplayConfigurationResponse (
        [property: JsonProperty("displayMode")] string DisplayMode,
        [property: JsonProperty("displayTotalWidth")] long DisplayTotalWidth,
        [property: JsonProperty("displayTotalHeight")] long DisplayTotalHeight,
        [property: JsonProperty("displaysConfig")] DisplayInfoResponse []  DisplaysConfig);

    /// <summary>
    /// X and Y are long but Width and Height are int, so a value beyond the int range is accepted
    /// for a position but not for a size.
    /// </summary>
    public sealed record DisplayInfoResponse(
        [property: JsonProperty("number")] int Number,
        [property: JsonProperty("x")] long X,
        [property: JsonProperty("y")] long Y,
        [property: JsonProperty("width")] int Width,
        [property: JsonProperty("height")] int Height);
}
