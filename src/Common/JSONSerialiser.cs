/*
 * Converts objects to and from JSON with DataContractJsonSerializer, which goes through UTF-8
 * in-memory streams.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GalmeZo.Common
{
	public class JSONSerialiser
	{
		public static string GetSerializedJSONObject<T>(T obj)
		{
			return GetSerializedJSONObject(obj, true);
		}
		public static string GetSerializedJSONObject<T>(T obj, bool bEscapeBackslash)
		{
			string json;
			using (var ms = new MemoryStream())
			{
				var serializer = new DataContractJsonSerializer(typeof(T));
				serializer.WriteObject(ms, obj);
				ms.Flush();
				// Rewinds the stream so the reader starts from the first written byte.
				ms.Position = 0;
				using (var reader = new StreamReader(ms, Encoding.UTF8))
				{
					json = reader.ReadToEnd();
				}
			}

			// By default, each double quote is escaped with a backslash so the JSON can be placed
			// inside a quoted string.
			if (bEscapeBackslash && !string.IsNullOrEmpty(json))
			{
				json = json.Replace("\"", "\\\"");
				json = json.Replace("\\\\\"", "\\\\\"\"");
			}

			return json;
		}
		public static T GetObject<T>(string strJSONContent)
		{
			try
			{
				using (var buffer = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
				{
					var serializer = new DataContractJsonSerializer(typeof(T));
					return (T)serializer.ReadObject(buffer);
				}
			}
			catch (Exception e)
			{
				// Wraps any parse error, and the error message includes the full input text.
				throw new Exception($"Failed to parse json content. Reason: {e.Message}, JSON-Input: {strJSONContent}", e);
			}
		}
	}
}
