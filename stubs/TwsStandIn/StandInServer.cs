// A plain stand-in for Trader Workstation (TWS), not TWS itself: it listens on 127.0.0.1 and answers
// the requests of the IBApi replacement in stubs/IBApi, in that replacement's line format. Every
// answer is computed from its request: a head timestamp, bars over the asked window, or an error for
// a contract it cannot serve.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TwsStandIn
{
    public class StandInServer
    {
        /// <summary>
        /// The earliest time this stand-in holds data for; the answer to every head timestamp request.
        /// </summary>
        public static readonly DateTime EarliestData = new DateTime(2004, 1, 2, 9, 30, 0);

        public const string Account = "DU0000001";

        /// <summary>
        /// TWS reads the times in a request, and writes the times it answers, in its session's time
        /// zone; this stand-in's session runs on Mountain time, the zone the project reads bars in.
        /// </summary>
        private static readonly TimeZoneInfo sessionZone = TimeZoneInfo.FindSystemTimeZoneById("Mountain Standard Time");

        private readonly TcpListener listener;

        /// <param name="port">0 takes any free port; Port then tells which.</param>
        public StandInServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new StandInServer(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 7497);
            server.Start();
            Console.WriteLine($"TWS stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(acceptClients) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        private void acceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        foreach (string answer in answers(line.Split('\t')))
                        {
                            writer.WriteLine(answer);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static List<string> answers(string[] request)
        {
            var answers = new List<string>();
            try
            {
                switch (request[0])
                {
                    case "HELLO":
                        answers.Add("NEXTID\t1");
                        answers.Add("ACCOUNTS\t" + Account);
                        break;
                    case "DETAILS":
                        if (!canServe(request[2]))
                            answers.Add(noSecurity(request[1]));
                        break;
                    case "HEAD":
                        answers.Add(canServe(request[2])
                            ? $"HEAD\t{request[1]}\t{formatTime(EarliestData, false, request[8])}"
                            : noSecurity(request[1]));
                        break;
                    case "HIST":
                        if (canServe(request[2]))
                            addBars(answers, request[1], request[6], request[7], request[8], request[11]);
                        else
                            answers.Add(noSecurity(request[1]));
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                answers.Add($"ERROR\t{(request.Length > 1 ? request[1] : "-1")}\t321\tError validating request: {ex.Message}");
            }
            return answers;
        }

        private static bool canServe(string symbol) => !string.IsNullOrWhiteSpace(symbol);

        private static string noSecurity(string id) => $"ERROR\t{id}\t200\tNo security definition has been found for the request";

        /// <summary>
        /// One bar per bar-size step over the duration that ends at endDateTime, on weekdays only, each
        /// priced from its time; then the end marker.
        /// </summary>
        private static void addBars(List<string> answers, string id, string endDateTime, string duration, string barSize, string formatDate)
        {
            DateTime end = DateTime.ParseExact(endDateTime, "yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture);
            DateTime start = end - toSpan(duration, true);
            TimeSpan step = toSpan(barSize, false);
            bool daily = step >= TimeSpan.FromDays(1);
            // Bars start on whole multiples of the bar size, counted from midnight.
            long stepsIntoDay = (long)Math.Ceiling((start - start.Date).Ticks / (double)step.Ticks);
            for (DateTime time = start.Date.AddTicks(stepsIntoDay * step.Ticks); time < end; time += step)
            {
                if (time.DayOfWeek == DayOfWeek.Saturday || time.DayOfWeek == DayOfWeek.Sunday)
                    continue;
                double open = priceAt(time), close = priceAt(time + step);
                answers.Add($"BAR\t{id}\t{formatTime(time, daily, formatDate)}\t{price(open)}\t{price(Math.Max(open, close) + 0.25)}\t{price(Math.Min(open, close) - 0.25)}\t{price(close)}");
            }
            answers.Add($"END\t{id}\t{formatTime(start, false, "1")}\t{formatTime(end, false, "1")}");
        }

        /// <summary>
        /// A price that moves smoothly with time, so neighbouring bars join up.
        /// </summary>
        private static double priceAt(DateTime time) => 100 + 20 * Math.Sin((time - EarliestData).TotalHours / 100);

        private static string price(double value) => Math.Round(value, 2).ToString("0.00", CultureInfo.InvariantCulture);

        private static string formatTime(DateTime time, bool daily, string formatDate)
        {
            if (daily)
                return time.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (formatDate == "2")
                return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(time, sessionZone)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            return time.ToString("yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads "number unit": a duration's unit is S, D, W, M or Y; a bar size's is secs, min(s),
        /// hour(s), day, week or month.
        /// </summary>
        private static TimeSpan toSpan(string text, bool isDuration)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double amount = double.Parse(parts[0], CultureInfo.InvariantCulture);
            string unit = parts[1].ToLowerInvariant();
            if (isDuration)
                unit = unit switch { "s" => "sec", "d" => "day", "w" => "week", "m" => "month", "y" => "year", _ => unit };
            if (unit.StartsWith("sec")) return TimeSpan.FromSeconds(amount);
            if (unit.StartsWith("min")) return TimeSpan.FromMinutes(amount);
            if (unit.StartsWith("hour")) return TimeSpan.FromHours(amount);
            if (unit.StartsWith("day")) return TimeSpan.FromDays(amount);
            if (unit.StartsWith("week")) return TimeSpan.FromDays(7 * amount);
            if (unit.StartsWith("month")) return TimeSpan.FromDays(30 * amount);
            if (unit.StartsWith("year")) return TimeSpan.FromDays(365 * amount);
            throw new FormatException($"unknown unit in '{text}'");
        }
    }
}
