/*
 * Outcome of filtering one member: accepted when it holds no reason, refused otherwise. Refused
 * always stores a formatted reason, and the default value equals Accepted.
 */
namespace cil2as.Configuration
{
	public struct FilteringResult
	{
		private readonly string _reason;

		private FilteringResult(string reason)
		{
			_reason = reason;
		}

		public static readonly FilteringResult Accepted = new FilteringResult();

		public static FilteringResult Refused(string reasonFormat, params object[] args)
		{
			return new FilteringResult(string.Format(reasonFormat, args));
		}

		public bool HasBeenAccepted
		{
			get { return _reason == null; }
		}

		public string Reason
		{
			get { return _reason; }
		}
	}
}
