/*
 * Declares MoveKind, an enum with the two values Clear and BySite.
 */
namespace Wherefrom.Core
{
    public enum MoveKind { Clear, BySite }
}
