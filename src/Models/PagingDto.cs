/*
 * Carries paging figures that a GenericResponseDto can attach alongside its data.
 */
namespace Lambda.DbTools.Models
{
    public class PagingDto
    {
        public int CurrentPage { get; set; }
        public int TotalItems { get; set; }
        public int PageSize { get; set; }
        public int PageCount { get; set; }
    }
}
