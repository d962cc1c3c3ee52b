/*
 * Horizontal alignment choices; Left, as the zero value, is the default for unset fields.
 */
namespace Telvovio.Documents
{
    public enum Zarovnani
    {
        Left,
        Right,
        Center
    }
}
