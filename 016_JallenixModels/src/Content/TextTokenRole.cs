/*
 * Role labels for text tokens; Unknown is the zero default value.
 */
namespace Jallenix.Models.Content;

public enum TextTokenRole
{
    Unknown,
    Lexical,
    Interjection,
    Fragment,
    ProperName,
    Particle,
    Nominalizer,
    Auxiliary,
    Copula,
    Symbol
}
