namespace CipDevice.Interface
{
    /// <summary>
    /// A transaction as the TSL reporting server keeps it (TSLClass.GetTransaction).
    /// </summary>
    public class TransactionDetails
    {
        public string UniqueTransID { get; set; }
        public string TransactionType { get; set; }
        public decimal AmountProcessed { get; set; }
        public string MaskedAccount { get; set; }
    }
}
