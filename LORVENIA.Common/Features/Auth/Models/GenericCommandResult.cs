/*
 * Success flag with optional error text; Ok leaves ErrorMessage null, while Fail stores the given
 * error with Success false.
 */
namespace LORVENIA.Common.Features.Auth.Models
{
    public class GenericCommandResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        
        public static GenericCommandResult Ok() => new() { Success = true };
        public static GenericCommandResult Fail(string error) => new() { Success = false, ErrorMessage = error };
    }
}
