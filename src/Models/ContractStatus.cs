namespace RALRENOR.Backend.Models
{
    /// <summary>
    /// The type of CurrentContract.Status; nothing reads its values yet.
    /// </summary>
    internal enum ContractStatus
    {
    }
}
