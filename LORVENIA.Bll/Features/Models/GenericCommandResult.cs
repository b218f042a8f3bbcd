/*
 * Success-or-failure result: Ok sets Success to true with no message, and Fail sets it to false
 * and stores the error text.
 */
namespace LORVENIA.Bll.Features.Models;

public class GenericCommandResult
{
	public bool Success { get; set; }
	public string? ErrorMessage { get; set; }

	public static GenericCommandResult Ok()
		=>
			new() { Success = true };

	public static GenericCommandResult Fail(string error)
		=> new() { Success = false, ErrorMessage = error };
}
