/*
 * Holds a static entry method whose body only sets a local variable and returns, so calling it has
 * no effect.
 */
using RALRENOR.Backend.YahooFetcher;
using Microsoft.EntityFrameworkCore;
using RALRENOR.Backend.Utilities;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Models;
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
