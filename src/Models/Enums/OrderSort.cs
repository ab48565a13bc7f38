/*
 * Lists the two directions a sort can take, ascending or descending.
 */
namespace Lambda.DbTools.Models.Enums
{
    public enum OrderSort
    {
        Ascending,
        Descending
    }
}
