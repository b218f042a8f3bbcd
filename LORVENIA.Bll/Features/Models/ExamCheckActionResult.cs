/*
 * Holds a check action's status and an optional message: Success leaves Message null, and Error
 * takes a status with an optional message.
 */
using LORVENIA.Common.ErrorHandling.StationsError;


namespace LORVENIA.Bll.Features.Models;

public class ExamCheckActionResult
{
	public ExamCheckActionStatus Status { get; init; }

	public string? Message { get; init; }

	public static ExamCheckActionResult Success()
		=> new()
		{ Status = ExamCheckActionStatus.Success };

	public static ExamCheckActionResult Error(
		ExamCheckActionStatus status,
		string? message = null)
		=> new()
		{
			Status = status,
			Message = message
		};
}
