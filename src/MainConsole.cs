using RALRENOR.Backend.FileManagement;
using RALRENOR.Backend.DataBaseManipulation;
using RALRENOR.Backend.Calculation;
using RALRENOR.Backend.FileManagement.FileIO;
using RALRENOR.Backend.YahooFetcher;
using Microsoft.EntityFrameworkCore;
using RALRENOR.Backend.IBKR;
using RALRENOR.Backend.Utilities;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Contracts;
using RALRENOR.Backend.LiveTrading;
using Ibkr;
using IBApi;


namespace RALRENOR.Backend
{
    public static class MainConsole
    {
        public static async void main()
        {
            int x = 0;
        }
        
    }
}
