// Stand-in for the maker's poll helpers (Common.Tools.Background).
namespace Common.Tools.Background
{
    /// <summary>Calls <see cref="PollMethod"/> every interval once started.</summary>
    public interface IBackgroundPoll
    {
        Func<bool>? PollMethod { get; set; }
        void StartPolling();
        void StopPolling();
    }

    public interface IBackgroundPollFactory
    {
        IBackgroundPoll GetNewBackgroundPoll(int intervalMs);
    }

    public class BackgroundPollFactory : IBackgroundPollFactory
    {
        public IBackgroundPoll GetNewBackgroundPoll(int intervalMs) => new BackgroundPoll(intervalMs);
    }

    /// <summary>A timer-driven poll; a call still running when the next is due is not overlapped.</summary>
    public class BackgroundPoll : IBackgroundPoll
    {
        private readonly int _intervalMs;
        private Timer? _timer;
        private int _busy;

        public BackgroundPoll(int intervalMs)
        {
            _intervalMs = intervalMs;
        }

        public Func<bool>? PollMethod { get; set; }

        public void StartPolling()
        {
            _timer ??= new Timer(_ => Poll(), null, _intervalMs, _intervalMs);
        }

        public void StopPolling()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            if (Interlocked.Exchange(ref _busy, 1) == 0)
            {
                try
                {
                    PollMethod?.Invoke();
                }
                finally
                {
                    _busy = 0;
                }
            }
        }
    }
}
