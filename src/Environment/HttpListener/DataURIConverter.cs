/*
 * Builds and parses image data URIs: file bytes or embedded resources are Base64-encoded behind a
 * "data:image/<type>;base64," prefix whose type comes from the path's extension, and the reverse
 * direction decodes only the Base64 part.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GalmeZo.Environment.HttpListener
{
	public class DataURIConverter
	{
		private static Assembly s_assembly;

		public DataURIConverter()
		{
		}

		public static string ConvertFileToDataURI(string strPath)
		{
			if (string.IsNullOrWhiteSpace(strPath))
				throw new ArgumentNullException("strPath");

			if (!File.Exists(strPath))
				throw new Exception("File '" + strPath + "' not found.");

			string strFileExtension = GetType(strPath);
			return "data:image/" + strFileExtension + ";base64," + Convert.ToBase64String(File.ReadAllBytes(strPath));
		}

		public static string ConvertImageToDataURI(string strPath)
		{
			if (string.IsNullOrWhiteSpace(strPath))
				throw new ArgumentNullException("strPath");

			// strPath is a manifest resource name here, read from the Assembly property; a missing
			// resource gives a null stream and the method returns an empty string.
			using (Stream fileStream = Assembly.GetManifestResourceStream(strPath))
			{
				// Detect the type by its extension
				if (fileStream != null)
				{
					using (MemoryStream tmpStream = new MemoryStream())
					{
						fileStream.CopyTo(tmpStream);
						string strFileExtension = GetType(strPath);
						return "data:image/" + strFileExtension + ";base64," + Convert.ToBase64String(tmpStream.ToArray());
					}
				}
			}
			return string.Empty;
		}

		public static byte[] ConvertDataURIToImage(string strData)
		{
			if (string.IsNullOrWhiteSpace(strData))
				throw new ArgumentNullException("strData");

			// The lazy type group stops at the first comma, so "data:image/png;base64,AAAA" gives
			// type "png;base64" and data "AAAA"; without a match the data group is empty and an
			// empty array results.
			Match match = Regex.Match(strData, @"data:image/(?<type>.+?),(?<data>.+)");
			return Convert.FromBase64String(match.Groups["data"].Value);
		}

		private static string GetType(string strPath)
		{
			if (string.IsNullOrWhiteSpace(strPath))
				return string.Empty;

			// "logo.svg" maps to "svg+xml", "photo.PNG" stays "PNG", and a path with no extension
			// yields an empty type.
			string strFileExtension = Path.GetExtension(strPath).TrimStart(new[] { '.' });
			if (strFileExtension.Equals("svg", StringComparison.InvariantCultureIgnoreCase))
				return "svg+xml";

			return strFileExtension;
		}

		public static Assembly Assembly
		{
			get
			{
				if (s_assembly == null)
					return Assembly.GetExecutingAssembly();
				return s_assembly;
			}
			set
			{
				s_assembly = value;
			}
		}
	}
}
