/*
 * Holds the data shapes the services pass around: an authentication outcome, small JSON readers
 * over JavaScriptSerializer, and server and plugin descriptions. AuthResult is built only through
 * its factory methods, each setting the status and just the fields for that outcome. The Json
 * readers don't throw on missing keys or wrong types; they fall back to null, false, an empty list
 * or the given default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MiriZa.Services
{
	internal sealed class AuthResult
	{
		public ApiStatus Status { get; private set; }
		public string Username { get; private set; }
		public string SessionToken { get; private set; }
		public string Error { get; private set; }
		public string Address { get; private set; }
		/// <summary>
		/// Set only by Unavailable, to tell a network failure apart from other unavailability.
		/// </summary>
		public bool NetworkFailure { get; private set; }

		/// <summary>Запрос выполнен успешно.</summary>
		public bool Success { get { return Status == ApiStatus.Ok; } }

		public static AuthResult Ok(string username, string sessionToken, string address = null)
		{
			return new AuthResult { Status = ApiStatus.Ok, Username = username,
				SessionToken = sessionToken, Address = address };
		}

		public static AuthResult Rejected(string error)
		{
			return new AuthResult { Status = ApiStatus.Rejected, Error = error };
		}

		public static AuthResult Denied(string error)
		{
			return new AuthResult { Status = ApiStatus.Denied, Error = error };
		}

		public static AuthResult Unavailable(string error, bool networkFailure)
		{
			return new AuthResult { Status = ApiStatus.Unavailable, Error = error,
				NetworkFailure = networkFailure };
		}
	}

	// ---------------------------------------------------------------- JSON

	/// <summary>
	/// Чтение и запись JSON через JavaScriptSerializer.
	/// </summary>
	internal static class Json
	{
		public static string Serialize(object value)
		{
			return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value);
		}

		public static Dictionary<string, object> ParseObject(string text)
		{
			if (string.IsNullOrWhiteSpace(text)) return null;

			try
			{
				// DeserializeObject gives a Dictionary only for a JSON object, so an array or a
				// bare value becomes null here, as does unparsable text.
				return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string GetString(Dictionary<string, object> json, string key)
		{
			object value;
			if (json == null || !json.TryGetValue(key, out value) || value == null) return null;
			// Non-string values come back as their invariant text, e.g. 42 gives "42" and true
			// gives "True".
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static List<Dictionary<string, object>> GetObjects(Dictionary<string, object> json, string key)
		{
			var result = new List<Dictionary<string, object>>();
			object value;
			if (json == null || !json.TryGetValue(key, out value)) return result;

			System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
			// A string is itself enumerable over its characters, so it is excluded; entries that
			// are not JSON objects are skipped, and a missing key returns an empty list, never
			// null.
			if (enumerable == null || value is string) return result;

			foreach (object item in enumerable)
			{
				Dictionary<string, object> entry = item as Dictionary<string, object>;
				if (entry != null) result.Add(entry);
			}

			return result;
		}

		public static bool GetBool(Dictionary<string, object> json, string key, bool fallback = false)
		{
			object value;
			if (json == null || !json.TryGetValue(key, out value) || value == null) return fallback;
			if (value is bool) return (bool)value;

			bool parsed;
			// Other values go through bool.TryParse, so "true" or "FALSE" parse but 1 or "yes"
			// return the fallback.
			return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
		}

		public static int? GetInt(Dictionary<string, object> json, string key)
		{
			object value;
			if (json == null || !json.TryGetValue(key, out value) || value == null) return null;

			// Small JSON integers arrive as int; anything else is parsed from invariant text, so
			// "12" gives 12 while 3.5 or a number beyond int range gives null.
			if (value is int) return (int)value;

			int parsed;
			return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
				NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : (int?)null;
		}
	}

	// ---------------------------------------------------------------- server

	internal sealed class ServerInfo
	{
		public int Id;
		public string Name = "";
		public string Mode = "";
		public string ModeTitle = "";
		public string Description = "";
		public string IconUrl = "";
		public string BackgroundUrl = "";
		public int MaxPlayers;
		public string NickRule = "";
		/// <summary>
		/// Unlike the other strings it starts null; HasAccount is true only once it holds non-blank
		/// text.
		/// </summary>
		public string AccountNick;
		public string AccountProblem = "";
		public bool CanPlay;

		public string AccountSteamId = "";

		public bool HasAccount { get { return !string.IsNullOrWhiteSpace(AccountNick); } }

		/// <summary>Две буквы для значка, когда сервер не передал имя иконки.</summary>
		public string Monogram
		{
			get
			{
				// Example: with ModeTitle blank and Name "rust_main server", the words "rust",
				// "main" and "server" give "RM" and the loop stops at two letters. A word starting
				// with a symbol is skipped, so "#1 solo" gives "S", and a single word gives one
				// letter.
				string source = string.IsNullOrWhiteSpace(ModeTitle) ? Name : ModeTitle;
				string result = "";

				foreach (string word in source.Split(new[] { ' ', '-', '_' },
					StringSplitOptions.RemoveEmptyEntries))
				{
					if (!char.IsLetterOrDigit(word[0])) continue;

					result += char.ToUpperInvariant(word[0]);
					if (result.Length == 2) break;
				}

				return result;
			}
		}
	}

	// ---------------------------------------------------------------- plugins

	internal sealed class PluginList
	{
		public bool CanEdit;
		/// <summary>
		/// Lists start empty rather than null, so callers can add to them or enumerate them
		/// directly.
		/// </summary>
		public List<PluginInfo> Plugins = new List<PluginInfo>();
	}

	internal sealed class PluginInfo
	{
		public string Code = "";
		public string Name = "";
		public string Description = "";
		public string Version = "";
		public bool Loaded;
		public List<PluginOption> Options = new List<PluginOption>();
	}

	internal sealed class PluginOption
	{
		public string Code = "";
		public string Name = "";
		public string Description = "";
		public bool Value;
	}
}
