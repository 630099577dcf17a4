/*
 * Buffers publish job ids in an unbounded in-memory channel that many callers can write to and one
 * consumer reads. Ids still queued are lost when the process stops.
 */
using System.Threading.Channels;

namespace Jiaowu.Api.Infrastructure.Scheduling;

public sealed class SchedulePublishJobQueue
{
    private readonly Channel<Guid> _channel = Channel.CreateUnbounded<Guid>(
        new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

    public void Enqueue(Guid jobId)
    {
        // A write fails only once the channel has been completed.
        if (!_channel.Writer.TryWrite(jobId))
        {
            throw new InvalidOperationException("课表发布任务队列当前不可用。");
        }
    }

    public IAsyncEnumerable<Guid> ReadAllAsync(CancellationToken cancellationToken)
    {
        return _channel.Reader.ReadAllAsync(cancellationToken);
    }
}
