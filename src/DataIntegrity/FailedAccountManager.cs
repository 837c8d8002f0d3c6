/*
 * Records the database users a request failed for, as a comma-separated list in
 * RequestAndStatistics.FailedAccount.
 */
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.DataIntegrity
{
    public class FailedAccountManager
    {
        
        /// <summary>
        /// Appends Setting.dbUserName and returns the same request object it was given.
        /// </summary>
        public static RequestAndStatistics addCurrentUser2FailedAccount(RequestAndStatistics requestAndStatistic)
        {
            requestAndStatistic.FailedAccount = Add2FailedAccount(requestAndStatistic.FailedAccount,Settings.Setting.dbUserName);
            return requestAndStatistic;
        }
        
        /// <summary>
        /// Null or empty input becomes just the new name. "a,b" plus "c" gives "a,b,c", while "a,b"
        /// plus "b" stays as it is unless repeated accounts are allowed.
        /// </summary>
        private static string Add2FailedAccount(string? failedAccountsString, string newAccount)
        {
            if(failedAccountsString == null || failedAccountsString == "")
            {
                failedAccountsString = newAccount;
            }
            else
            {
                // A user already in the comma-separated list is added again only when
                // addRepeatedAccountAsFailed is set.
                if(failedAccountsString.Split(',').Contains(newAccount) == false || RALRENOR.Backend.Settings.Setting.addRepeatedAccountAsFailed)
                {
                    failedAccountsString = failedAccountsString + "," + newAccount;
                }
            }
            return failedAccountsString;
        }
        
    }
}
