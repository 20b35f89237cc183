/*
 * Holds an authorization outcome and, for refusals, an optional reason. Authorized is the shared
 * success value, and Failed builds a refusal.
 */
namespace Pipefish.Transport.SecureTcp
{
	/// <summary>
	///   Provides a little more explanation than just having an authorized or not authorized.
	/// </summary>
	public struct AuthorizationResult
	{
		/// <summary>
		/// A default-constructed value such as new AuthorizationResult() has isAuthorized false and
		/// no reason, so it reads as a denial.
		/// </summary>
		public static readonly AuthorizationResult Authorized = new AuthorizationResult(true);
		readonly bool isAuthorized;
		readonly string reasonForFailure;

		AuthorizationResult(bool isAuthorized)
		{
			this.isAuthorized = isAuthorized;
			this.reasonForFailure = null;
		}

		AuthorizationResult(string reasonForFailure)
		{
			this.isAuthorized = false;
			this.reasonForFailure = reasonForFailure;
		}

		public static AuthorizationResult Failed(string reason = null)
		{
			return new AuthorizationResult(reason);
		}

		public bool IsAuthorized { get { return isAuthorized; } }

		public string ReasonForFailure { get { return reasonForFailure; } }

		public override string ToString()
		{
			if (isAuthorized)
				return "Authorized";

			return "Denied: " + reasonForFailure;
		}
	}
}
