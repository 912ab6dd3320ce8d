/*
 * Lists four output choices: Default, Direct3D9, DirectDraw and WinstoreCompatible.
 */
namespace QuameTec.Infrastructure.Media
{
    public enum VoutChoice
    {
        Default,
        Direct3D9,
        DirectDraw,
        WinstoreCompatible
    }
}
