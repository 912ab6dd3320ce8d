/*
 * Where content is read from: local, LAN, or paired LAN.
 */
namespace QuameTec.Domain.Enums;

public enum ContentSourceMode
{
    Local,
    Lan,
    PairedLan
}
