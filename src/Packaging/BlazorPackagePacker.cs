/*
 * Supplies the Blazor-specific overrides of the base packer's hooks: where built binaries are read
 * from, which WebContent folders they and web files go to, which web files are dropped from the
 * default copy, and the extra manifest entries that place them elsewhere. The exclude list for
 * wwwroot and .config files is matched by the two additional-entry methods, which re-add .config
 * files under a config folder and wwwroot files of one extension under a wwwroot folder, each in a
 * subfolder named by the package id. Bin paths are built as working directory, source, bin,
 * configuration, then a target-framework folder when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using NuGet;
using NuGet.Packaging;

using GalmeZo.Common;

namespace GalmeZo.Packaging
{
    /// <summary>
    /// Blazor指定のContent向けパッケージをパッキングするクラス  
    /// </summary>
    public class BlazorPackagePacker : PackagePackerBase
    {
        private const string WWWROOT_FOLDER = "wwwroot";
        private const string CONFIG_FOLDER = "config";
        
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command"></param>
        /// <param name="output"></param>
        public BlazorPackagePacker(Command command, IOutput output) : base(command, output)
        {
        }

        /// <summary>
        /// Blazor向けBinDirectoryを取得
        /// </summary>
        /// <param name="mFile"></param>
        /// <returns></returns>
        protected override string GetBinDirectorySource(ManifestFile mFile)
        {
            string strBinPath = Path.Combine(Path.GetFullPath(WorkingDirectory), mFile.Source, "bin");
            // Only an exact, case-sensitive "Debug" selects Debug; any other value, such as
            // "debug" or "Staging", selects Release.
            strBinPath = Path.Combine(strBinPath, Command.Configuration == "Debug" ? "Debug" : "Release");
            // For example, if bin\Release contains net6.0, the result is bin\Release\net6.0; if
            // the folder is missing or has no net* subfolder, the path stays bin\Release.
            var dotnetSegment = GetDotNetCoreBinPathSegment(strBinPath);
            if (dotnetSegment != null)
            {
                strBinPath = Path.Combine(strBinPath, dotnetSegment);
            }
            return strBinPath;
        }

        /// <summary>
        /// Blazor向けwebcontentフォルダ
        /// </summary>
        /// <param name="mfile"></param>
        /// <returns></returns>
        protected override string GetWebContentTargetDirectory(ManifestFile mfile)
        {
            return "WebContent";
        }

        /// <summary>
        /// Blazor向けwebcontent/binフォルダ
        /// </summary>
        /// <param name="mFile"></param>
        /// <returns></returns>
        protected override string GetWebContentBinTargetDirectory(ManifestFile mFile)
        {
            // Path.Combine with a single element returns it unchanged, so binaries go straight
            // into WebContent, the same folder as the web content, not into a bin subfolder.
            return Path.Combine(new string[] { "WebContent" });
        }

        /// <summary>
        /// wwwroot 配下と config ファイルを除外する設定
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="strTargetDirectory"></param>
        /// <returns></returns>
        protected override string GetAdditionalWebExcludes(DirectoryInfo sourceDirectory, string strTargetDirectory)
        {
            // The result is a semicolon-separated pattern list with a trailing semicolon:
            // everything under wwwroot, plus .config files at any depth. It always uses backslash
            // separators.
            return sourceDirectory.FullName + "\\" + WWWROOT_FOLDER + "\\**;" + sourceDirectory.FullName + "\\**\\*.config;";
        }
        
        protected override ManifestFile[] GetAdditionalWebManifestFilesForDirectory(DirectoryInfo sourceDirectory, string strTargetDirectory, string strDefaultExclude, Manifest manifest)
        {
            var manifestFiles = new List<ManifestFile>();

            var configFiles = new ManifestFile
            {
                Source = sourceDirectory.FullName + "\\**\\*.config",
                Target = Path.Combine(strTargetDirectory, CONFIG_FOLDER, manifest.Metadata.Id),
                Exclude = strDefaultExclude
            };
            manifestFiles.Add(configFiles);

            return manifestFiles.ToArray();
        }

        /// <summary>
        /// wwwroot 配下の指定拡張子のファイルを wwwroot 向けのパッキング対象に追加する
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="strTargetDirectory"></param>
        /// <param name="strExtension"></param>
        /// <param name="strDefaultExclude"></param>
        /// <param name="manifest"></param>
        /// <returns></returns>
        protected override ManifestFile[] GetAdditionalWebManifestFilesForExtension(DirectoryInfo sourceDirectory, string strTargetDirectory, string strExtension, string strDefaultExclude, Manifest manifest)
        {
            var manifestFiles = new List<ManifestFile>();

            // If there is no wwwroot folder, no entry is made and an empty array is returned.
            if (Directory.Exists(Path.Combine(sourceDirectory.FullName, WWWROOT_FOLDER)))
            {
                var item = new ManifestFile
                {
                    Source = sourceDirectory.FullName + "\\" + WWWROOT_FOLDER + "\\**\\*" + strExtension,
                    Target = Path.Combine(strTargetDirectory, WWWROOT_FOLDER, manifest.Metadata.Id),
                    Exclude = strDefaultExclude
                };

                manifestFiles.Add(item);
            }

            return manifestFiles.ToArray();
        }

        private static string GetDotNetCoreBinPathSegment(string strPath)
        {
            if (!Directory.Exists(strPath))
            {
                return null;
            }

            // Only the first match is used, and the order of GetDirectories is not guaranteed.
            // With both net6.0 and net8.0 present, either one may be picked. The pattern also
            // matches names such as netstandard2.0.
            var dotnetDir = Directory.GetDirectories(strPath, "net*", SearchOption.TopDirectoryOnly).FirstOrDefault();

            if (dotnetDir == null)
            {
                return null;
            }

            // Takes the last path component, which is the bare folder name to append to the bin
            // path.
            return dotnetDir.Split(Path.DirectorySeparatorChar).Last();
        }
    }
}
