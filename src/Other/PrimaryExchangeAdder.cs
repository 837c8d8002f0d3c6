using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Other
{
    /// <summary>
    /// Sets the primary exchange on each request from the InstDesc rows that match its symbol and
    /// currency, using one query for all requests.
    /// </summary>
    public class PrimaryExchangeAdder
    {
        ApplicationDbContext _dbContext;
        
        List<RequestAndStatistics> _requestsInDatabse = new List<RequestAndStatistics>();

        public PrimaryExchangeAdder(ApplicationDbContext dbContext, List<RequestAndStatistics> requestsInDatabse)
        {
            this._dbContext = dbContext; 
            this._requestsInDatabse = requestsInDatabse;
        }

        //Hauptfunktion
        public List<RequestAndStatistics> addPrimaryExchange()
        {
            // An empty list has nothing to look up.
            if (_requestsInDatabse.Count > 0)
                addPrimaryExchangeTorequests();
            return _requestsInDatabse;
        }


        //Pro gefundenem Trade wird die im Handel ausgewählte Address geholt und an den Trade angepasst
        private void addPrimaryExchangeTorequests()
        {
            List<object> queryParameters = new List<object>();
            string primaryEchangeQuery = queryPrimaryExchange(queryParameters);
            // The list of values is passed as SQL parameters, so symbols and currencies reach the
            // database as data rather than as SQL text.
            List<InstDesc> primaryExchanges = _dbContext.InstDesc.FromSqlRaw(primaryEchangeQuery, queryParameters.ToArray()).ToList();

            for(int i = 0; i < _requestsInDatabse.Count(); i++)
            {
                // The first row matching both currency and symbol wins. With no match the primary
                // exchange becomes null, which replaces any value set earlier.
                _requestsInDatabse[i].PrimaryExchange = primaryExchanges.Where(s => 
                    s.Currency == this._requestsInDatabse[i].Currency &&
                    s.Symbol == this._requestsInDatabse[i].Symbol)?.FirstOrDefault()?.PrimExchange;
            }
        }

        //Erstellen der Query auf Basis aller gefundenen Trades
        private string queryPrimaryExchange(List<object> queryParameters)
        {
            // Distinct keeps repeated symbol and currency pairs from adding the same OR clause
            // twice. The request list is never empty here.
            List<(string Symbol, string Currency)> SymbolsAndCurrency = this._requestsInDatabse.Select(s => (s.Symbol, s.Currency)).Distinct().ToList();
            // A null symbol or currency is sent as an empty string, so it only matches rows that
            // store an empty string.
            queryParameters.Add(SymbolsAndCurrency[0].Symbol ?? "");
            queryParameters.Add(SymbolsAndCurrency[0].Currency ?? "");
            string primaryExchangeQuery = "SELECT * FROM InstDesc WHERE (Symbol={0} AND Currency = {1})";

            for(int i=1; i < SymbolsAndCurrency.Count; i++)
            {
                // The placeholder numbers follow the list's positions. For example, a third pair
                // takes indexes 4 and 5 and adds " OR (Symbol={4} AND Currency= {5})".
                int parameterIndex = queryParameters.Count;
                queryParameters.Add(SymbolsAndCurrency[i].Symbol ?? "");
                queryParameters.Add(SymbolsAndCurrency[i].Currency ?? "");
                primaryExchangeQuery = primaryExchangeQuery + " OR (Symbol={" + parameterIndex + "} AND Currency= {" + (parameterIndex + 1) + "})";
            }
            return primaryExchangeQuery;
        }
    }
}
