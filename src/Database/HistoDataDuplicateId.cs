/*
 * Prepares a batch of HistoData rows for writing to the database. clearHistoDataForDbIntegrity
 * first drops null rows and every later row whose Identifier, BarDateTime, BarSize and DataType
 * repeat an earlier one, then rebuilds each surviving row as a new object. Separate helpers build
 * a raw SQL query for remote HistoData rows that match a list of DbUniqueKey values, and filter a
 * list of rows against such keys.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using RALRENOR.Backend.Models;



namespace RALRENOR.Backend.Database
{
    public class HistoDataDuplicateId
    {

        /// <summary>
        /// Only the first row of each duplicate group survives, and its values go into the returned
        /// copy. The input list and its objects are not changed.
        /// </summary>
        public List<HistoData> clearHistoDataForDbIntegrity<TContext>(List<HistoData> histoDatas, TContext _dbContext)
        {


            List<HistoData> result = clearDuplicateHistoDataInList(histoDatas);

            result = removeId(result);
            

            return result;

        }

        /// <summary>
        /// Copies only the listed properties into fresh objects. Any property not listed keeps the
        /// default of a new HistoData.
        /// </summary>
        private List<HistoData> removeId(List<HistoData> HistoData)
        {
            List<HistoData> withoutIds = new List<HistoData>();
            for(int i = 0; i < HistoData.Count; i++)
            {
                // Nulls are skipped here too, so this method also accepts a list that has not been
                // deduplicated first.
                if(HistoData[i] != null)
                {
                    withoutIds.Add(new HistoData()
                    {
                        BarDateTime = HistoData[i].BarDateTime,
                        Identifier = HistoData[i].Identifier,
                        Cur = HistoData[i].Cur,
                        SecType = HistoData[i].SecType,
                        BarSize = HistoData[i].BarSize,
                        DataType = HistoData[i].DataType,
                        Open = HistoData[i].Open,
                        High = HistoData[i].High,
                        Low = HistoData[i].Low,
                        Close = HistoData[i].Close,
                        UnixTime = HistoData[i].UnixTime,
                        ByWhen = HistoData[i].ByWhen,
                        ByWho = HistoData[i].ByWho,
                        CloseBarDateTime = HistoData[i].CloseBarDateTime,
                    });
                }
            }
            return withoutIds;
        }
        /// <summary>
        /// Collects the batch keys and runs the query from makeUniqueKeysQuery on a new remote
        /// context. It returns the keys of rows already stored remotely. If the query throws, the
        /// exception is discarded and the empty list is returned, so callers see no matches.
        /// </summary>
        private List<DbUniqueKey> getSimilarHistoData<TContext>(List<HistoData> currentHistoData, TContext _dbContext)
        {

            var uniqueKeys = currentHistoData
    .Select(s => new DbUniqueKey(s.Identifier, s.BarDateTime, s.BarSize, s.DataType))
    .Distinct().ToList();

            var similarHistoData = new List<DbUniqueKey>();
            string query;
            using (var dbContext = new ApplicationDbContextRemote())
            {
                query = makeUniqueKeysQuery(uniqueKeys);

                try
                {
                    similarHistoData = dbContext.HistoData.FromSqlRaw(query)
    .Select(s => new DbUniqueKey(s.Identifier, s.BarDateTime, s.BarSize, s.DataType))
    .ToList();

                }
                catch (Exception)
                {
                }
            }

            return similarHistoData;

        }


        /// <summary>
        /// Builds one WHERE clause with a bracketed AND group for each key. Single quotes are
        /// doubled, so A'B is written as 'A''B', and the time is written as yyyy-MM-dd HH:mm:ss, to
        /// the second. Identifier and BarDateTime must be non-null or this throws. A null BarSize
        /// or DataType is written as ''.
        /// </summary>
        private string makeUniqueKeysQuery(List<DbUniqueKey> uniqueKeys)
        {
            string query = "SELECT Identifier, BarSize, BarDateTime, DataType FROM HistoData Where ";
            if (uniqueKeys.Count > 0) { 
                query = query + $"(Identifier = '" + uniqueKeys[0].Identifier.Replace("'", "''") + "' AND BarSize = '" + uniqueKeys[0].BarSize?.Replace("'", "''") + "' AND BarDateTime = '" + uniqueKeys[0].BarDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss") + "' AND DataType = '" + uniqueKeys[0].DataType?.Replace("'", "''") + "')";

                // Each further key appends OR and its own group. With keys A and B, the clause
                // reads (Identifier = 'A' AND …)OR (Identifier = 'B' AND …).
                for (int i = 1; i < uniqueKeys.Count; i++)
                {
                    query += $"OR (Identifier = '" + uniqueKeys[i].Identifier.Replace("'", "''") + "' AND BarSize = '" + uniqueKeys[i].BarSize?.Replace("'", "''") + "' AND BarDateTime = '" + uniqueKeys[i].BarDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss") + "' AND DataType = '" + uniqueKeys[i].DataType?.Replace("'", "''") + "')";
                }
            }
            return query;
        }


        /// <summary>
        /// Keeps, in input order, each row whose four key values match no entry of
        /// similarHistoData. BarDateTime is compared as DateTime?, so two nulls count as equal.
        /// Each row scans the whole key list, so the cost grows with rows times keys.
        /// </summary>
        private List<HistoData> cleanHistoData(List<HistoData> histoDatas, List<DbUniqueKey> similarHistoData)
        {


            List<HistoData> result = new List<HistoData>();
            for (int i = 0; i < histoDatas.Count; i++)
            {

                if (!similarHistoData.Where(s => s.Identifier == histoDatas[i].Identifier && s.BarDateTime == histoDatas[i].BarDateTime && s.BarSize == histoDatas[i].BarSize  && s.DataType == histoDatas[i].DataType).Any())
                {
                    result.Add(histoDatas[i]);
                }

            }

            return result;
        }




        /// <summary>
        /// Keeps the first row of each key and drops later repeats and nulls, preserving input
        /// order.
        /// </summary>
        private List<HistoData> clearDuplicateHistoDataInList(List<HistoData> histoDatas)
        {
            // Use a HashSet to track unique combinations of Identifier, BarDateTime, BarSize and DataType
            var seen = new HashSet<string>();
            var uniqueRows = new List<HistoData>();

            foreach (var row in histoDatas)
            {
                // The key joins the four values with underscores and gives the time to the second.
                // For example, Identifier A, BarSize B and DataType C give A_<14 digits>_B_C. Rows
                // that differ only below a second therefore share a key, and a null time leaves
                // that part empty.
                if (row != null)
                {
                    // Create a unique key from Identifier, BarDateTime, BarSize and DataType
                    string key = $"{row.Identifier}_{row.BarDateTime?.ToString("yyyyMMddHHmmss")}_{row.BarSize}_{row.DataType}";

                    // Only add the row if we haven't seen this combination before
                    if (seen.Add(key))
                    {
                        uniqueRows.Add(row);
                    }
                }
            }

            return uniqueRows;
        }




    }
}
