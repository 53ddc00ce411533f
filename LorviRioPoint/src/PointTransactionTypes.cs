namespace LorviRio.Point
{
    /// <summary>
    /// The numbers a POS puts in LorviRioClient.TransactionType.
    /// </summary>
    public enum PointTransactionTypes
    {
        Sale = 1,
        Credit = 2,
        VoidSale = 3,
        Authorize = 4,
        AddTip = 5,
    }
}
