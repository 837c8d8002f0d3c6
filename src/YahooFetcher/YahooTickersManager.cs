/*
 * Looks up the YahooTicker of instruments by symbol and currency. The constructor runs one raw SQL
 * query that loads every InstDesc row matching any ticker and currency pair in the given list.
 * getYahooTicker then searches only that in-memory copy, so rows added to the database later are
 * not seen.
 */
using Microsoft.EntityFrameworkCore;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.YahooFetcher
{
    public class YahooTickersManager
    {
        ApplicationDbContext dbContext;
        List<HistoDataPlus> histoDataPlus;
        List<InstDesc> instDescs;

        public YahooTickersManager(ApplicationDbContext _dbContext, List<HistoDataPlus> _histoDataPlus)
        {
            dbContext = _dbContext;
            histoDataPlus = _histoDataPlus;
            fillInstDescs();
        }

        public string getYahooTicker(string symbol, string currency)
        {
            // Returns the first row whose Symbol and Currency both match, or null when none does,
            // which includes any pair that was not in the list at construction.
            var instDesc = instDescs.Where(s => s.Symbol == symbol).Where(s => s.Currency == currency).FirstOrDefault();
            if (instDesc != null)
            {
                return instDesc.YahooTicker;
            }
            else
            {
                return null;
            }

        }


        private void fillInstDescs()
        {
            var parameters = new List<object>();
            var query = makeQuery(parameters);
            // With no entries there is nothing to look up, and the query would end in a bare WHERE.
            instDescs = histoDataPlus.Count > 0 ? dbContext.InstDesc.FromSqlRaw<InstDesc>(query, parameters.ToArray()).ToList() : new List<InstDesc>();
        }

        /// <summary>
        /// Fills parameters as a side effect, so the list passed in must be the same one given to
        /// FromSqlRaw. Example for two entries: WHERE (Symbol = {0} AND Currency = {1}) OR (Symbol
        /// = {2} AND Currency = {3}), with parameters ticker0, Cur0, ticker1, Cur1. FromSqlRaw
        /// turns these numbered placeholders into database parameters.
        /// </summary>
        private string makeQuery(List<object> parameters)
        {
            string query = "SELECT * FROM [RALRENOR].[dbo].[InstDesc] WHERE ";
            if (Setting.useLocalDb)
            {
                query = "SELECT * FROM InstDesc  WHERE ";
            }
            if (histoDataPlus.Count > 0)
            {
                query += " (Symbol = {0} AND Currency = {1})";
                parameters.Add(histoDataPlus[0].ticker);
                parameters.Add(histoDataPlus[0].Cur);
            }

            // Entry i uses placeholders 2i and 2i+1, matching the order in which its two values
            // are appended.
            for (int i = 1; i < histoDataPlus.Count; i++)
            {
                query += " OR (Symbol = {" + (2 * i) + "} AND Currency = {" + (2 * i + 1) + "})";
                parameters.Add(histoDataPlus[i].ticker);
                parameters.Add(histoDataPlus[i].Cur);
            }
            return query;
        }
    }
}
