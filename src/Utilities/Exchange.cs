/*
 * Fills in blank Exchange and PrimaryExchange values on a list of requests by looking them up in
 * the InstDesc table. addExchange does this only when some request has a blank field. It loads the
 * matching InstDesc rows once into the per-thread instDescs list, using a query built by
 * makeInstDescQuery. getExchange and getPrimaryExchange then read that list for each request, so
 * fillInstDescs must run before either getter. The requests are changed in place, and the same
 * list is returned.
 */
using System.Linq;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace RALRENOR.Backend.Utilities
{
    public class Exchange
    {
        /// <summary>
        /// Replaced on each lookup; one per thread, so concurrent addExchange calls on other threads
        /// keep their own table.
        /// </summary>
        [ThreadStatic]
        private static List<InstDesc> instDescs;
        public static List<FullRequest> addExchange(List<FullRequest> fullRequests, ApplicationDbContext dbcontext = null)
        {
            if (fullRequests.Where(s => s.Exchange == null || s.Exchange==""
                                    || s.PrimaryExchange == "" || s.PrimaryExchange == null)
                                    .Any())
            {
                using ApplicationDbContext ownContext = dbcontext == null ? new ApplicationDbContext() : null;
                if(dbcontext == null)
                    dbcontext = ownContext;
                fillInstDescs(fullRequests, dbcontext);
                for (int i = 0; i < fullRequests.Count; i++)
                {
                    // Each field is checked separately, so a request with a set Exchange but a
                    // blank PrimaryExchange keeps its Exchange.
                    if (fullRequests[i].Exchange == null || fullRequests[i].Exchange == "")
                    {
                        fullRequests[i].Exchange = getExchange(fullRequests[i]);
                    }
                    if (fullRequests[i].PrimaryExchange == "" || fullRequests[i].PrimaryExchange == null)
                    {
                        fullRequests[i].PrimaryExchange = getPrimaryExchange(fullRequests[i]);
                    }
                }
            }

            return fullRequests;
        }

        private static void fillInstDescs(List<FullRequest> fullRequests, ApplicationDbContext dbcontext)
        {
            string instDescQuery = makeInstDescQuery(fullRequests);
            instDescs = dbcontext.InstDesc.FromSqlRaw(instDescQuery).ToList();
        }

        /// <summary>
        /// Builds one OR-joined query covering every non-option request with a blank Exchange or
        /// PrimaryExchange; if none qualify it selects the whole table.
        /// </summary>
        private static string makeInstDescQuery(List<FullRequest> fullRequests)
        {
            string query = "SELECT * FROM InstDesc";
            // Options are left out of the lookup. The dedup key combines Identifier, SecType and
            // Currency, so two requests that yield the same ticker from different identifiers
            // still add separate clauses.
            List<FullRequest> requestsToLookUp = fullRequests.Where(s => s.SecType != "OPT" && (s.Exchange == null || s.Exchange == "" || s.PrimaryExchange == null || s.PrimaryExchange == "")).ToList();
            HashSet<string> hashSet = new HashSet<string>();
            if (requestsToLookUp.Count > 0)
            {
                // Single quotes are doubled so they stay inside the SQL literals, and a null
                // Currency becomes an empty comparison value. For example, ticker O'X with USD
                // gives (Symbol = 'O''X' and Currency = 'USD').
                query += " WHERE (Symbol = '" + IdentifierParse.getTickerFromIdentifier(requestsToLookUp[0].Identifier, requestsToLookUp[0].SecType).Replace("'", "''") + "' and Currency = '" + requestsToLookUp[0].Currency?.Replace("'", "''") + "') ";
                hashSet.Add($"{requestsToLookUp[0].Identifier}-{requestsToLookUp[0].SecType}-{requestsToLookUp[0].Currency}");
            }
            for (int i = 1; i < requestsToLookUp.Count; i++)
            {
                if (hashSet.Add($"{requestsToLookUp[i].Identifier}-{requestsToLookUp[i].SecType}-{requestsToLookUp[i].Currency}"))
                {
                    query += " OR (Symbol = '"+ IdentifierParse.getTickerFromIdentifier(requestsToLookUp[i].Identifier, requestsToLookUp[i].SecType).Replace("'", "''") 
                        +"' and Currency = '" + requestsToLookUp[i].Currency?.Replace("'", "''") + "') ";
                }
            }


            return query;
        }
        private static string getExchange(FullRequest fullRequest)
        {
            // Starts at SMART, which is kept for USD options and for any request with no matching
            // InstDesc row; CAD options get CDE and CASH gets IDEALPRO.
            string exchange = "SMART";
            if (fullRequest.SecType.ToUpper() == "OPT" && fullRequest.Currency.ToUpper() == "USD")
            {
                exchange = "SMART";
                
            }
            else if (fullRequest.SecType.ToUpper() == "OPT" && fullRequest.Currency.ToUpper()=="CAD")
            {
                exchange = "CDE";
            }
            else if (fullRequest.SecType.ToUpper() == "CASH")
            {
                exchange = "IDEALPRO";
            }
            else
            {
                // The match uses the request's Symbol and Currency; when several rows share them,
                // the first one wins.
                InstDesc instDesc = instDescs.Where(s => s.Symbol == fullRequest.Symbol && s.Currency == fullRequest.Currency).FirstOrDefault();
                if (instDesc != null) 
                {
                    exchange = instDesc.Exchange;
                }
            }
            // Spaces are removed from the result, so a stored value "A B" comes out as "AB".
            exchange = exchange.Replace(" ","");
            return exchange;
        }
        private static string getPrimaryExchange(FullRequest fullRequest)
        {
            // Stays null when no row matches, so the request's PrimaryExchange becomes null
            // instead of a default; spaces are removed as in getExchange.
            string primaryExchange = null;
            InstDesc instDesc = instDescs.Where(s => s.Symbol == fullRequest.Symbol && s.Currency == fullRequest.Currency).FirstOrDefault();
            if (instDesc != null)
            {
                primaryExchange = instDesc.PrimExchange;
            }
            if(primaryExchange != null)
            {
                primaryExchange = primaryExchange.Replace(" ", "");
            }
            return primaryExchange;
        }
    }
}
