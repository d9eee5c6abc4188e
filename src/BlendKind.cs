/*
 * Selects how an effect material combines with what is already on screen.
 */
namespace SandevistanFX
{
    internal enum BlendKind
    {
        Alpha,
        Additive,
        Multiply
    }
}
