/*
 * Marker exception for empty input; the failure mapper gives it its own message.
 */
namespace PeldeNor.QuickEcho;

public sealed class QuickEchoEmptyInputException : Exception
{
    public QuickEchoEmptyInputException() : base("empty input") { }
}
