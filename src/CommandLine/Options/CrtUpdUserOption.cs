/*
 * Stores the value after -cuu or -crtupduser in CrtUpdUser only when it is not null, empty or
 * whitespace. A missing flag, missing value or blank value leaves whatever CrtUpdUser already held
 * untouched.
 */
using System;
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class CrtUpdUserOption : CommandLineOption
    {
        public CrtUpdUserOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                string crtUpdUser = CommandLineParser.GetOptionParameter(a, co);
                if (!String.IsNullOrWhiteSpace(crtUpdUser))
                {
                    c.CrtUpdUser = crtUpdUser;
                }
            };

            ShortCommand = "cuu";
            LongCommand = "crtupduser";
            Description = "Custom CrtUsr/UpdUsr value for data import (default: EXAMPLE\\deploy)";
            Usages = new[] { PREFIX + "cuu <username>" };
        }
    }
}
