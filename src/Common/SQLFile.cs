/*
 * Reads a SQL file as text, choosing UTF-8 or the Windows-1252 code page from a detection pass
 * over the raw bytes.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Text;
using GalmeZo.Output;
using GalmeZo.Output.JSON;

namespace GalmeZo.Common
{
    public class SQLFile
    {
        /// <summary>
        ///     Reads the text from SQL file.
        /// </summary>
        /// <param name="strFile">The STR file.</param>
        /// <returns></returns>
        public static string ReadAllText(string strFile)
        {
            if (string.IsNullOrEmpty(strFile))
            {
                throw new ArgumentNullException(nameof(strFile));
            }

            if (!System.IO.File.Exists(strFile))
            {
                throw new FileNotFoundException("File not found.", strFile);
            }

            // The whole file is loaded into memory so the detector can inspect every byte.
            byte[] fileBytes = System.IO.File.ReadAllBytes(strFile);
            TextEncodingDetector detector = new TextEncodingDetector();
            TextEncodingDetector.Encoding detectedEncoding = detector.DetectEncoding(fileBytes, fileBytes.Length);
            // Both UTF-8 results, with and without a byte order mark, decode as UTF-8. Every other
            // detection result falls back to code page 1252.
            Encoding encoding = detectedEncoding == TextEncodingDetector.Encoding.UTF8_BOM || detectedEncoding == TextEncodingDetector.Encoding.UTF8_NOBOM
                ? Encoding.UTF8
                : Encoding.GetEncoding(1252);

            byte[] content;
            // Encoding.GetString does not skip a byte order mark. Without stripping these three
            // bytes, the text would begin with U+FEFF, which SQL tools may reject.
            if (encoding == Encoding.UTF8 && fileBytes.Length >= 3 && fileBytes[0] == 0xEF && fileBytes[1] == 0xBB && fileBytes[2] == 0xBF)
            {
                content = new byte[fileBytes.Length - 3];
                Array.Copy(fileBytes, 3, content, 0, fileBytes.Length - 3);
            }
            else
            {
                content = fileBytes;
            }

            return encoding.GetString(content);
        }
    }
}
