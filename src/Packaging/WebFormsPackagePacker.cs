using System.IO;
using GalmeZo.Common;
using NuGet;
using NuGet.Packaging;

namespace GalmeZo.Packaging
{
    /// <summary>
    /// Web Forms指定のContent向けパッケージをパッキングするクラス  
    /// </summary>
    public class WebFormsPackagePacker : PackagePackerBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="command"></param>
        /// <param name="output"></param>
        public WebFormsPackagePacker(Command command, IOutput output) : base(command, output)
        {
        }
        
        /// <summary>
        /// Web Forms向けBinDirectoryを取得
        /// </summary>
        /// <param name="mFile"></param>
        /// <returns></returns>
        protected override string GetBinDirectorySource(ManifestFile mFile)
        {
            // No framework subfolder is appended, unlike the Blazor packer.
            return Path.Combine(Path.Combine(Path.GetFullPath(WorkingDirectory), mFile.Source, "bin"), Command.Configuration == "Debug" ? "Debug" : "Release");
        }

        /// <summary>
        /// Web Forms向けwebcontentフォルダ
        /// </summary>
        /// <param name="mFile"></param>
        /// <returns></returns>
        protected override string GetWebContentTargetDirectory(ManifestFile mFile)
        {
            // Drops the first four characters of Source, e.g. "src\Site" gives "WebContent\Site".
            // A Source shorter than four characters throws.
            return Path.Combine("WebContent", mFile.Source.Substring(4, mFile.Source.Length - 4));
        }

        /// <summary>
        /// Web Forms向けwebcontent/binフォルダ
        /// </summary>
        /// <param name="mFile"></param>
        /// <returns></returns>
        protected override string GetWebContentBinTargetDirectory(ManifestFile mFile)
        {
            // Binaries go to WebContent\bin, apart from the content.
            return Path.Combine("WebContent", "bin");
        }
    }
}
