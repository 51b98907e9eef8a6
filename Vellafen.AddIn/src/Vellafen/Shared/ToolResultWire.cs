/*
 * Holds the error prefix for tool results and builds the caption for a tool-returned image,
 * dropping the id when it is empty.
 */
namespace Vellafen.Shared
{
    public static class ToolResultWire
    {
        public const string ErrorPrefix = "[tool_error] ";

        public static string ImageLabel(string toolUseId)
        {
            return string.IsNullOrEmpty(toolUseId)
                ? "Image returned by a tool call:"
                : "Image returned by tool call " + toolUseId + ":";
        }
    }
}
