/*
 * JSON body returned instead of results when a query fails.
 */
namespace PrimitivaGetService.Models
{
    public class ErrorResult
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
