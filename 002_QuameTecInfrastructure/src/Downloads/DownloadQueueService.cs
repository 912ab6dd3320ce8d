/*
 * Counts queued downloads; each Enqueue call only raises PendingCount by one.
 */
namespace QuameTec.Infrastructure.Downloads
{
    public sealed class DownloadQueueService
    {
        public int PendingCount { get; private set; }

        public void Enqueue() => PendingCount++;
    }
}
