/*
 * Holds one remote and one local database context for database operations, with each taken from
 * the constructor or created when the caller passes none.
 */
using Microsoft.Data.SqlClient;
using RALRENOR.Backend.Utilities;
using System.Transactions;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.LogManager;
using System.Dynamic;
using RALRENOR.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace RALRENOR.Backend.Database
{
    public class DbOperations
    {

        
        ApplicationDbContextRemote remoteContext = new ApplicationDbContextRemote();
        ApplicationDbContextLocal localContext = new ApplicationDbContextLocal();


        /// <summary>
        /// Either argument may be null. A null one is replaced by a newly created context, so both
        /// fields are set after construction.
        /// </summary>
        public DbOperations(ApplicationDbContextRemote _remoteContext = null, ApplicationDbContextLocal _localContext= null)
        {

            
            if (_remoteContext == null)
            {
                remoteContext = new ApplicationDbContextRemote();
            }
            if (_localContext == null)
            {
                localContext = new ApplicationDbContextLocal();
            }
            // A supplied context replaces the one built in the field initializer.
            remoteContext = _remoteContext ?? remoteContext;
            localContext = _localContext ?? localContext;

        }


        public void getInsDesscFromRemote()
        {

        }
        public void pushHistoDataToRemote()
        {

        }

        public void resetLocalDb()
        {

        }

        public void PreProcessDb()
        { 
        
        }
        
    }

}
