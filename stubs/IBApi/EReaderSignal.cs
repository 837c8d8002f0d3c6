// Stand-in for the TWS API client library (see stubs/IBApi/IBApi.csproj): the signal between the
// reader thread, which queues TWS's answers, and the thread that processes them.
namespace IBApi
{
    public interface EReaderSignal
    {
        void issueSignal();

        /// <summary>
        /// Blocks until the next issueSignal, or returns at once if one came since the last wait.
        /// </summary>
        void waitForSignal();
    }

    public class AutoResetReaderSignal : EReaderSignal
    {
        private readonly AutoResetEvent signalled = new AutoResetEvent(false);

        public void issueSignal() => signalled.Set();

        public void waitForSignal() => signalled.WaitOne();
    }
}
