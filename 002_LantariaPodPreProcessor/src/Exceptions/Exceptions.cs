using System;
namespace Lantaria.Pod.PreProcessor.Exceptions 
{
	/// <summary>
	/// Thrown when errors affecting more than one form (or just unspecific won't fix), occur.
	/// </summary>
	internal class AllocationException : Exception
	{
		
		public AllocationException(string message)
			: base(message)
		{
		}
    }

	/// <summary>
	/// Thrown when errors occur that the method can itself handle, and probably wishes to
	/// do something about (like repair). Errors while processing in the preprocessors, should
	/// be thrown by this exception, as the operation may proceed successfully after a retry.
	/// </summary>
	internal class VerificationException : Exception
	{
		public VerificationException(string message): base(message) {
		}
	}
}
