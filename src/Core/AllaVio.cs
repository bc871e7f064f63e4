/*
 * Defines two enums: categories of API problem and kinds of input event.
 */
namespace AllaVio.Core
{
    public enum ApiProblem { Offline, NotConnected, NotYet, Server }
    public enum InputKind { Key, Click, Scroll, Move }
}
