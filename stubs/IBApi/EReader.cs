// Stand-in for the TWS API client library (see stubs/IBApi/IBApi.csproj): reads TWS's answers on its
// own thread, queues them, and hands them to the EWrapper when processMsgs is called.
using System.Collections.Concurrent;
using System.Globalization;

namespace IBApi
{
    public class EReader
    {
        private readonly EClientSocket clientSocket;
        private readonly EReaderSignal signal;
        private readonly ConcurrentQueue<string[]> messages = new ConcurrentQueue<string[]>();

        public EReader(EClientSocket clientSocket, EReaderSignal signal)
        {
            this.clientSocket = clientSocket;
            this.signal = signal;
        }

        /// <summary>
        /// Starts the background thread that reads answers until the connection closes.
        /// </summary>
        public void Start()
        {
            new Thread(readAnswers) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Hands every queued answer, in order, to the EWrapper.
        /// </summary>
        public void processMsgs()
        {
            while (messages.TryDequeue(out string[]? fields))
            {
                dispatch(fields);
            }
        }

        private void readAnswers()
        {
            try
            {
                string? line;
                while ((line = clientSocket.Reader!.ReadLine()) != null)
                {
                    messages.Enqueue(line.Split('\t'));
                    signal.issueSignal();
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // The stub only marks the socket closed and wakes the waiter when reading stops;
            // unlike the TWS API, it reports neither the read error nor the lost connection to the
            // EWrapper.
            clientSocket.connectionClosed();
        }

        private void dispatch(string[] fields)
        {
            EWrapper wrapper = clientSocket.Wrapper;
            switch (fields[0])
            {
                case "NEXTID":
                    wrapper.nextValidId(toInt(fields[1]));
                    break;
                case "ACCOUNTS":
                    wrapper.managedAccounts(fields[1]);
                    break;
                case "HEAD":
                    wrapper.headTimestamp(toInt(fields[1]), fields[2]);
                    break;
                case "BAR":
                    wrapper.historicalData(toInt(fields[1]), new Bar(fields[2], toDouble(fields[3]), toDouble(fields[4]), toDouble(fields[5]), toDouble(fields[6])));
                    break;
                case "END":
                    wrapper.historicalDataEnd(toInt(fields[1]), fields[2], fields[3]);
                    break;
                case "ERROR":
                    wrapper.error(toInt(fields[1]), toInt(fields[2]), fields[3]);
                    break;
            }
        }

        private static int toInt(string text) => int.Parse(text, CultureInfo.InvariantCulture);

        private static double toDouble(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
