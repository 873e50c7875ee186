/*
 * Response envelope that handlers fill. Its return code stays an undefined error until a handler
 * sets it. It also carries an optional message and stack trace, typed data and a cache-hit
 * counter.
 */
using System;
using VellevanX.Core;

namespace ServerYB.Model {
	public class Response<T> {
		[Newtonsoft.Json.JsonIgnore]
		internal string json { get; set; }

		/// <summary>
		/// The three strings are inserted without escaping, so each one must already be valid JSON.
		/// </summary>
		internal void joinJson(string common, string personal, string management) {
			json = string.Format("{{\"common\": {0}, \"personal\": {1}, \"manage\": {2} }}",
				common, personal, management
			);
		}

		public ReturnCodes returnCode = ReturnCodes.kTechnicalError_InternalServer_UndefinedError;
		public string stackTrace = null;
		public string message = null;
		public T data = default(T);
		public Int16 cacheHits = 0; // increment this on cache hit. 
	}
}
