/*
 * Defines immutable shapes for signup and terms acceptance: two registration forms, a signup
 * challenge token, a terms status with its matching acceptance request, and a signup link. Each
 * record keeps its values in readonly backing fields, set by its constructor or by init accessors.
 * After construction an instance changes only through a with-expression, which builds a new copy.
 * Each Deconstruct returns the constructor parameters in constructor order, so callers can unpack
 * an instance positionally. On both registration records, SignupToken and Website are outside the
 * constructor and Deconstruct and can only be set through object initializers.
 */
using System;

namespace Valbenix
{
	/// <summary>
	/// Full registration form, in which the invite code and public key are required constructor
	/// arguments. Record equality compares each field with its type's default comparer, so
	/// PublicKey is compared by array reference: two instances holding equal key bytes in different
	/// arrays are not equal.
	/// </summary>
	public record Registration
	{
		private readonly string _InviteCode;
		private readonly string _Username;
		private readonly string _DisplayName;
		private readonly string _Email;
		private readonly string _Password;
		/// <summary>
		/// A with-expression copies this array reference, not the bytes, so the original and the
		/// copy share one key buffer, and writing to it changes both.
		/// </summary>
		private readonly byte[] _PublicKey;
		private readonly string? _TermsVersion;
		private readonly string? _ConductVersion;
		private readonly DateOnly? _BirthDate;
		private readonly string? _TeenSafetyVersion;
		/// <summary>
		/// This field and _Website have no constructor parameter and stay null unless set with an
		/// initializer, for example new Registration(...) { SignupToken = t }.
		/// </summary>
		private readonly string? _SignupToken;
		private readonly string? _Website;
		public Registration(
			string InviteCode,
			string Username,
			string DisplayName,
			string Email,
			string Password,
			byte[] PublicKey,
			string? TermsVersion = null,
			string? ConductVersion = null,
			DateOnly? BirthDate = null,
			string? TeenSafetyVersion = null)
		{
			_InviteCode = InviteCode;
			_Username = Username;
			_DisplayName = DisplayName;
			_Email = Email;
			_Password = Password;
			_PublicKey = PublicKey;
			_TermsVersion = TermsVersion;
			_ConductVersion = ConductVersion;
			_BirthDate = BirthDate;
			_TeenSafetyVersion = TeenSafetyVersion;
		}

		public string InviteCode { get => _InviteCode; init => _InviteCode = value; }
		public string Username { get => _Username; init => _Username = value; }
		public string DisplayName { get => _DisplayName; init => _DisplayName = value; }
		public string Email { get => _Email; init => _Email = value; }
		public string Password { get => _Password; init => _Password = value; }
		public byte[] PublicKey { get => _PublicKey; init => _PublicKey = value; }
		public string? TermsVersion { get => _TermsVersion; init => _TermsVersion = value; }
		public string? ConductVersion { get => _ConductVersion; init => _ConductVersion = value; }
		public DateOnly? BirthDate { get => _BirthDate; init => _BirthDate = value; }
		public string? TeenSafetyVersion { get => _TeenSafetyVersion; init => _TeenSafetyVersion = value; }
		public string? SignupToken { get => _SignupToken; init => _SignupToken = value; }
		public string? Website { get => _Website; init => _Website = value; }

		/// <summary>
		/// Returns ten values in constructor order and leaves out SignupToken and Website. A
		/// positional pattern or deconstructing assignment therefore cannot read those two.
		/// </summary>
		public void Deconstruct(
			out string InviteCode,
			out string Username,
			out string DisplayName,
			out string Email,
			out string Password,
			out byte[] PublicKey,
			out string? TermsVersion,
			out string? ConductVersion,
			out DateOnly? BirthDate,
			out string? TeenSafetyVersion)
		{
			InviteCode = this.InviteCode;
			Username = this.Username;
			DisplayName = this.DisplayName;
			Email = this.Email;
			Password = this.Password;
			PublicKey = this.PublicKey;
			TermsVersion = this.TermsVersion;
			ConductVersion = this.ConductVersion;
			BirthDate = this.BirthDate;
			TeenSafetyVersion = this.TeenSafetyVersion;
		}
	}

	/// <summary>
	/// Unlike Registration, this form has no public key, and InviteCode is optional (null by
	/// default) and placed after the four required strings. The first positional argument is
	/// Username here but InviteCode in Registration, so swapping one record for the other silently
	/// misassigns positional arguments.
	/// </summary>
	public record PublicRegistration
	{
		private readonly string _Username;
		private readonly string _DisplayName;
		private readonly string _Email;
		private readonly string _Password;
		private readonly string? _InviteCode;
		private readonly string? _TermsVersion;
		private readonly string? _ConductVersion;
		private readonly DateOnly? _BirthDate;
		private readonly string? _TeenSafetyVersion;
		private readonly string? _SignupToken;
		private readonly string? _Website;
		public PublicRegistration(
			string Username,
			string DisplayName,
			string Email,
			string Password,
			string? InviteCode = null,
			string? TermsVersion = null,
			string? ConductVersion = null,
			DateOnly? BirthDate = null,
			string? TeenSafetyVersion = null)
		{
			_Username = Username;
			_DisplayName = DisplayName;
			_Email = Email;
			_Password = Password;
			_InviteCode = InviteCode;
			_TermsVersion = TermsVersion;
			_ConductVersion = ConductVersion;
			_BirthDate = BirthDate;
			_TeenSafetyVersion = TeenSafetyVersion;
		}

		public string Username { get => _Username; init => _Username = value; }
		public string DisplayName { get => _DisplayName; init => _DisplayName = value; }
		public string Email { get => _Email; init => _Email = value; }
		public string Password { get => _Password; init => _Password = value; }
		public string? InviteCode { get => _InviteCode; init => _InviteCode = value; }
		public string? TermsVersion { get => _TermsVersion; init => _TermsVersion = value; }
		public string? ConductVersion { get => _ConductVersion; init => _ConductVersion = value; }
		public DateOnly? BirthDate { get => _BirthDate; init => _BirthDate = value; }
		public string? TeenSafetyVersion { get => _TeenSafetyVersion; init => _TeenSafetyVersion = value; }
		public string? SignupToken { get => _SignupToken; init => _SignupToken = value; }
		public string? Website { get => _Website; init => _Website = value; }

		/// <summary>
		/// Matches this record's constructor order, with InviteCode fifth rather than first;
		/// SignupToken and Website are not returned.
		/// </summary>
		public void Deconstruct(
			out string Username,
			out string DisplayName,
			out string Email,
			out string Password,
			out string? InviteCode,
			out string? TermsVersion,
			out string? ConductVersion,
			out DateOnly? BirthDate,
			out string? TeenSafetyVersion)
		{
			Username = this.Username;
			DisplayName = this.DisplayName;
			Email = this.Email;
			Password = this.Password;
			InviteCode = this.InviteCode;
			TermsVersion = this.TermsVersion;
			ConductVersion = this.ConductVersion;
			BirthDate = this.BirthDate;
			TeenSafetyVersion = this.TeenSafetyVersion;
		}
	}

	/// <summary>
	/// Holds a single token string with no checks on its content; the value is passed through
	/// unchanged.
	/// </summary>
	public record SignupChallenge
	{
		private readonly string _Token;
		public SignupChallenge(string Token)
		{
			_Token = Token;
		}

		public string Token { get => _Token; init => _Token = value; }

		public void Deconstruct(out string Token)
		{
			Token = this.Token;
		}
	}

	/// <summary>
	/// When only Version and Accepted are given, ConductVersion becomes the empty string rather
	/// than null and ConductAccepted becomes false. For example, new TermsStatus("v", true)
	/// deconstructs to ("v", true, "", false).
	/// </summary>
	public record TermsStatus
	{
		private readonly string _Version;
		private readonly bool _Accepted;
		private readonly string _ConductVersion;
		private readonly bool _ConductAccepted;
		public TermsStatus(
			string Version,
			bool Accepted,
			string ConductVersion = "",
			bool ConductAccepted = false)
		{
			_Version = Version;
			_Accepted = Accepted;
			_ConductVersion = ConductVersion;
			_ConductAccepted = ConductAccepted;
		}

		public string Version { get => _Version; init => _Version = value; }
		public bool Accepted { get => _Accepted; init => _Accepted = value; }
		public string ConductVersion { get => _ConductVersion; init => _ConductVersion = value; }
		public bool ConductAccepted { get => _ConductAccepted; init => _ConductAccepted = value; }

		public void Deconstruct(
			out string Version,
			out bool Accepted,
			out string ConductVersion,
			out bool ConductAccepted)
		{
			Version = this.Version;
			Accepted = this.Accepted;
			ConductVersion = this.ConductVersion;
			ConductAccepted = this.ConductAccepted;
		}
	}

	/// <summary>
	/// ConductVersion is nullable here and null by default, so new TermsAcceptanceRequest("v")
	/// carries no conduct version. In TermsStatus the same property is non-nullable.
	/// </summary>
	public record TermsAcceptanceRequest
	{
		private readonly string _Version;
		private readonly string? _ConductVersion;
		public TermsAcceptanceRequest(
			string Version,
			string? ConductVersion = null)
		{
			_Version = Version;
			_ConductVersion = ConductVersion;
		}

		public string Version { get => _Version; init => _Version = value; }
		public string? ConductVersion { get => _ConductVersion; init => _ConductVersion = value; }

		public void Deconstruct(
			out string Version,
			out string? ConductVersion)
		{
			Version = this.Version;
			ConductVersion = this.ConductVersion;
		}
	}

	/// <summary>
	/// Holds the URL as a plain string; nothing here parses or validates it.
	/// </summary>
	public record SignupLink
	{
		private readonly string _Url;
		public SignupLink(string Url)
		{
			_Url = Url;
		}

		public string Url { get => _Url; init => _Url = value; }

		public void Deconstruct(out string Url)
		{
			Url = this.Url;
		}
	}
}
