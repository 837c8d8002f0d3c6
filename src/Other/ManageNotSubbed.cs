/*
 * Builds, once at construction, the list of not-subscribed account entries from
 * CurrentContract.notSubbedAccounts that have no matching database row for the configured database
 * user name. Matching compares Account, Currency, SecType, Exchange and PrimaryExchange. The same
 * five-field key also drops repeats within the in-memory source, so getNotSubbed returns each
 * combination at most once.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Other
{
    public class ManageNotSubbed
    {
        private ApplicationDbContext dbContext;

        private List<NotSubbedAccount> outputNotSubbed;
        public ManageNotSubbed(ApplicationDbContext _dbContext)
        {
            outputNotSubbed = new List<NotSubbedAccount>();
            dbContext = _dbContext;
            makeNotSubbedList();
        }
        public List<NotSubbedAccount> getNotSubbed()
        {
            return outputNotSubbed;
        }

        private void makeNotSubbedList()
        {
            // The rows are loaded into memory once, so each candidate is checked against this list
            // instead of running a new query per item.
            List<NotSubbedAccount> notSubbedAccountsInDb = dbContext.NotSubbedAccount.Where(s => s.Account == Settings.Setting.dbUserName).ToList();


            foreach (NotSubbedAccount item in CurrentContract.notSubbedAccounts)
            {
                if(!(notSubbedAccountsInDb.Where(s=>s.Account==item.Account && s.Currency==item.Currency && s.SecType==item.SecType && s.Exchange==item.Exchange && s.PrimaryExchange==item.PrimaryExchange).Any()))
                {
                    if (!(outputNotSubbed.Where(s => s.Account == item.Account && s.Currency == item.Currency && s.SecType == item.SecType && s.Exchange == item.Exchange && s.PrimaryExchange == item.PrimaryExchange).Any()))
                    {

                        outputNotSubbed.Add(item);
                    }
                }

            }
        }

    }
}
