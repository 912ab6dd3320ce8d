/*
 * Content states; implicit values 0 to 3, so reordering changes them.
 */
namespace QuameTec.Domain.Enums;

public enum ContentStatus
{
    Active,
    Expired,
    Purged,
    Corrupt
}
