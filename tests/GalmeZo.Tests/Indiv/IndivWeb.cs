using System;
using System.IO;
using System.Security.Cryptography;

namespace GalmeZo.Tests.Indiv
{
    /// <summary>
    /// A web folder in a temp folder with two standard files (js/a.js, css/b.css), their
    /// customisations in the default indiv package (Indiv/js/a.js, Indiv/css/b.css), a customised
    /// SQL view of the indiv package "Shop" (Indiv/Database/Shop) and Indiv/Indiv.config.
    /// </summary>
    internal sealed class IndivWeb : IDisposable
    {
        public IndivWeb()
        {
            Directory = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.Indiv." + Guid.NewGuid().ToString("N"));
            Write("js/a.js", "std a");
            Write("css/b.css", "std b");
            Write("Indiv/js/a.js", "indiv a");
            Write("Indiv/css/b.css", "indiv b");
            Write("Indiv/Database/Shop/SQL/Views/v.sql", "create view v as select 1");
            Write("Indiv/Indiv.config", "<configuration><appSettings /></configuration>");
        }

        public string Directory { get; }

        public string this[string strRelativePath] => Path.Combine(Directory, strRelativePath);

        public void Write(string strRelativePath, string strContent)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(this[strRelativePath]));
            File.WriteAllText(this[strRelativePath], strContent);
        }

        public static byte[] Sha512(string strFile) => SHA512.HashData(File.ReadAllBytes(strFile));

        /// <summary>
        /// Runs the program with -w on this web and returns the exit code and what it printed.
        /// </summary>
        public int Run(out string strOutput, params string[] args)
        {
            var all = new string[args.Length + 2];
            args.CopyTo(all, 0);
            all[args.Length] = "-w";
            all[args.Length + 1] = Directory;
            (int nExitCode, string strPrinted) = ProgramRun.Main(all);
            strOutput = strPrinted;
            return nExitCode;
        }

        public void Dispose()
        {
            if (System.IO.Directory.Exists(Directory))
                System.IO.Directory.Delete(Directory, true);
        }
    }
}
