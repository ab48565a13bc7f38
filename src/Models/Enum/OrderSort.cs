/*
 * Sort direction passed to the query methods' sort and thenSort parameters.
 */
namespace Lambda.DbTools.Models.Enum;

public enum OrderSort
{
    Ascending,
    Descending
}
