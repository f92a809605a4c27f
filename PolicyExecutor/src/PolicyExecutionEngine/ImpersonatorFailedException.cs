using System;

namespace PolicyExecutionEngine
{
	/// <summary>
	/// This class extends the standard Exception class by adding a significnt
	/// name and supporting exceptions that have inner exceptions.
	/// </summary>
	public class ImpersonatorFailedException : Exception
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public ImpersonatorFailedException() 
		{
		}

		/// <summary>
		/// Argument constructor
		/// Initializes the exception with the given message
		/// </summary>
		/// <param name="message">Exception string</param>
		public ImpersonatorFailedException(string message) : base (message)
		{
		}

		/// <summary>
		/// Argument constructor
		/// Intiallizes the exception with a given message and also
		/// uses an additional parameter for inner exeption to point
		/// to the original exception thrown is caught.
		/// </summary>
		/// <param name="message">Exception String</param>
		/// <param name="innerException">inner Exception</param>
		public ImpersonatorFailedException(string message, System.Exception innerException) 
			: base(message,innerException)
		{
		}
	}
}
