/*
 * Flag option: Parse stores whether -addpmd or -addpackagemetadata appears, compared
 * case-insensitively, so absence always sets false and any values after the flag are ignored.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class AddPackageMetadataOption : CommandLineOption
    {
        public AddPackageMetadataOption()
            : base()
        {
            Option = (c, a, co) =>
                {
                    c.CreatePackageMetadata = CommandLineParser.ExistsOption(a, co);
                };

            ShortCommand = "addpmd";
            LongCommand = "addpackagemetadata";
            Description = "Adds Package Metadata file during the deploy operation.";
            Usages = new[] { PREFIX + LongCommand };
        }
    }
}
