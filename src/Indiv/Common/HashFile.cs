using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace GalmeZo.Indiv.Common
{
    /// <summary>
    /// This class can be used to write and read the hash value of an individualisation to and from a file.
    /// </summary>
    public class HashFile
    {
        /// <summary>
        /// Extension for stored hash files; the full path used for reading and writing comes from
        /// the individualisation's HashFile.
        /// </summary>
        public const string HASH_FILE_EXTENSION = ".hash";

        #region Public Methods

        /// <summary>
        /// Writes the hash file.
        /// </summary>
        /// <param name="indiv">The indiv.</param>
        /// <exception cref="System.ArgumentNullException">indiv</exception>
        public static void WriteHashFile(Individualisation indiv)
        {
            if (indiv == null)
                throw new ArgumentNullException(nameof(indiv));

            // Get hash value
            byte[] arrHashValue = GetHashValue(indiv.StandardFile);
            // GetHashValue returns an empty array, never null, for a missing file, so this check
            // always passes and an empty hash file is written when the standard file is absent.
            if (arrHashValue != null)
            {
                // Save hash value
                File.WriteAllBytes(indiv.HashFile, arrHashValue);
            }
        }

        /// <summary>
        /// Reads the hash file.
        /// </summary>
        /// <param name="indiv">The indiv.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">indiv</exception>
        /// <exception cref="System.Exception"></exception>
        public static byte[] ReadHashFile(Individualisation indiv)
        {
            if (indiv == null)
                throw new ArgumentNullException(nameof(indiv));

            // Return hash value bytes from hash file
            if (String.IsNullOrEmpty(indiv.HashFile) || !File.Exists(indiv.HashFile))
                throw new Exception("No hash file defined for individualisation '" + indiv.HashFile + "'.");
            // Reads the stored bytes as written, with no check on their length, so a caller
            // comparing them against GetHashValue must allow for an empty result.
            return File.ReadAllBytes(indiv.HashFile);
        }

        /// <summary>
        /// Deletes the hash file.
        /// </summary>
        /// <param name="indiv">The indiv.</param>
        /// <exception cref="System.ArgumentNullException">indiv</exception>
        public static void DeleteHashFile(Individualisation indiv)
        {
            if (indiv == null)
                throw new ArgumentNullException(nameof(indiv));

            // Deleting is a no-op when no hash file path is set or the file is already gone, so
            // calling this twice is harmless.
            if (!String.IsNullOrEmpty(indiv.HashFile) && File.Exists(indiv.HashFile))
                File.Delete(indiv.HashFile);
        }

        /// <summary>
        /// Gets the hash value.
        /// </summary>
        /// <param name="strFile">The STR file.</param>
        /// <returns></returns>
        /// <exception cref="UnauthorizedAccessException"></exception>
        /// <exception cref="IOException"></exception>
        public static byte[] GetHashValue(string strFile)
        {
            // Return byte[0] when passed file not exists
            if (String.IsNullOrEmpty(strFile) || !File.Exists(strFile))
                return new byte[0];

            // Read file content
            byte[] arrContentBuffer = File.ReadAllBytes(strFile);

            // Return hash value bytes from file
            using (SHA512 crypto = new SHA512Managed())
            {
                // SHA-512 always yields 64 bytes, so a stored hash is either 64 bytes long or
                // empty when the standard file was missing at write time.
                return crypto.ComputeHash(arrContentBuffer);
            }
        }
        #endregion
    }
}
