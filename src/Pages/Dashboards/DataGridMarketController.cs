/*
 * Appends market names as DataGridMarket rows to the shared collection that the grid is bound to.
 * Rows stay in the order they were added, with no duplicate check and no row limit.
 */
using System.Collections.ObjectModel;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Pages.Dashboards
{
    internal class DataGridMarketController
    {
        private ObservableCollection<DataGridMarket> dataGridMarkets;
        public DataGridMarketController(ref ObservableCollection<DataGridMarket> dataGridMarkets)
        {
            this.dataGridMarkets = dataGridMarkets;
        }
        public void addItem(string market)
        {
            dataGridMarkets.Add(new DataGridMarket { Market = market});
        }
    }
}
