/*
 * Public-field struct carrying a range outcome: partial and satisfiable flags plus Start and End.
 */
namespace QuameTec.Infrastructure.Offline.Playback
{
    public struct RangeResult
    {
        public bool IsPartial;
        public bool IsSatisfiable;
        public long Start;
        public long End;
    }
}
