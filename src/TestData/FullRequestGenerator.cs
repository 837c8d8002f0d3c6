/*
 * Supplies sample request data. getData returns a new, empty FullRequest list on each call.
 * GetRequestAndStatistics builds one fully filled RequestAndStatistics with fixed contract, date,
 * time, increment and duration values.
 */
using System;
using System.Collections.Generic;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.TestData
{
    class FullRequestGenerator
    {
        public  static  List<FullRequest> getData()
        {
            List<FullRequest> requests = new();
            return requests;
        }


        public  static RequestAndStatistics GetRequestAndStatistics()
        {
            // A new object is built on every call, so a caller can change it without affecting
            // later calls.
            RequestAndStatistics request = new RequestAndStatistics
            {
                Identifier = "ESI May17'24 5 PUT",
                Currency = "USD",
                ToDate = new DateOnly(2023, 10, 24),
                EndTime = new TimeOnly(14, 15),
                Increment = "1 hour",
                DataType = "BID",

                RTHDataOnly = 0,

                Symbol = "ESGR",
                TradingClass = "ESGR",
                SecType = "OPT",
                Exchange = "SMART",
                LTD = new DateOnly(2024, 5, 17),
                Mult = 100d,
                Strike = 250d,
                POrC = "P",
                Duration = "1 M"


            };
            return request ;
        }
    }
}
