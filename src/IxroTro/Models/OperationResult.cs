/*
 * Simple result types for success or error. The Success factories set Succeeded to true, while
 * Fail only sets the message and leaves Succeeded at its default of false.
 */
namespace IxroTro.Models
{
	/// <summary>
	/// Результат пользовательской операции.
	/// </summary>
	public class OperationResult
	{
		public bool Succeeded { get; set; }
		public string? ErrorMessage { get; set; }

		public static OperationResult Success() => new() { Succeeded = true };
		public static OperationResult Fail(string message) => new() { ErrorMessage = message };
	}

	public sealed class OperationResult<T> : OperationResult
	{
		public T? Value { get; set; }

		public static OperationResult<T> Success(T value) => new() { Succeeded = true, Value = value };
		/// <summary>
		/// The new modifier hides the base Fail, so calls to OperationResult&lt;T&gt;.Fail get the
		/// typed result, whose Value stays at its default.
		/// </summary>
		public static new OperationResult<T> Fail(string message) => new() { ErrorMessage = message };
	}
}
