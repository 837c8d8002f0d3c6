/*
 * Plain record of an account with its security type, currency and exchanges, plus who stored it
 * and when.
 */
using System;

namespace RALRENOR.Backend.Models
{
    public class NotSubbedAccount
    {
        public int Id { get; set; }
        public string Account { get; set; }
        public string SecType { get; set; }
        public string Currency { get; set; }
        public string Exchange { get; set; }
        public string PrimaryExchange { get; set; }
        public string ByWho { get; set; }
        public DateTime? ByWhen { get; set; }
    }
}
