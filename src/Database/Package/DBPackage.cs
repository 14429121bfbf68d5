using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace GalmeZo.Database.Package {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class DBPackage {
        
        private string idField;
        
        private string versionField;

        private DBDependency[] dependenciesField;

        [XmlIgnore]
        public PackageVersion PackageVersion
        {
            get
            {
                return new PackageVersion(this.Version);
            }
            set
            {
                this.Version = value.ToString();
            }
        }

        [XmlIgnore]
        public bool PlaceHolder
        {
            get;set;
        }

        [XmlIgnore]
        public string LocalPath
        {
            get;set;
        }

        public override string ToString()
        {
            return this.Id + " (" + this.Version + ")";
        }

        public static DBPackage ConvertFromPackage(IPackage package, GalmeZo.Common.Command command)
        {
            string strFile = package.GetFiles().FirstOrDefault();

            DBPackage dbPackage = new DBPackage
            {
                Id = package.Id,
                Version = package.Version.ToString(),
                LocalPath = strFile,
                Dependencies = package.DependencyGroups.FirstOrDefault()?.Packages?.Select(d => new DBDependency{Id = d.Id, Version = d.VersionRange.MinVersion?.ToString()}).ToArray()
            };
            return dbPackage;
        }

        public static void IsValid(Stream stream, string strFile)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            DBPackage dbPackage;
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(DBPackage));
                dbPackage = (DBPackage)xmlSerializer.Deserialize(stream);
                if (dbPackage == null)
                {
                    throw new Exception("Deserialization of file '" + strFile + "' failed.");
                }
            }
            catch (Exception exception)
            {
                throw new Exception("Could not deserialize '" + strFile + "'. Reason: " + exception.Message);
            }
            if (string.IsNullOrWhiteSpace(dbPackage.Id))
            {
                throw new Exception("File '" + strFile + "' doesn't have a valid id.");
            }
            if (string.IsNullOrWhiteSpace(dbPackage.Version))
            {
                throw new Exception("File '" + strFile + "' doesn't have a valid version.");
            }
            for (int i = 0; i < (dbPackage.Dependencies?.Length ?? 0); i++)
            {
                if (string.IsNullOrWhiteSpace(dbPackage.Dependencies[i].Id))
                {
                    throw new Exception(string.Format("{0}. dependency in file '{1}' doesn't have a valid id.", i + 1, strFile));
                }
                if (string.IsNullOrWhiteSpace(dbPackage.Dependencies[i].Version))
                {
                    throw new Exception(string.Format("{0}. dependency in file '{1}' doesn't have a valid version.", i + 1, strFile));
                }
            }
        }

        public static void IsValid(string strFile)
        {
            if (string.IsNullOrWhiteSpace(strFile))
            {
                throw new ArgumentNullException("strFile");
            }
            if (!File.Exists(strFile))
            {
                throw new Exception("File '" + strFile + "' doesn't exist.");
            }
            using (FileStream fileStream = new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                DBPackage.IsValid(fileStream, strFile);
            }
        }

        public override bool Equals(object other)
        {
            if(!(other is DBPackage))
            {
                return false;
            }
            DBPackage otherPackage = (DBPackage)other;
            return this.Id.Equals(otherPackage.Id, StringComparison.OrdinalIgnoreCase) && this.PackageVersion.Equals(otherPackage.PackageVersion);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Id + ":" + this.Version);
        }

        /// <remarks/>
        public string Id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("DBDependency", IsNullable=false)]
        public DBDependency[] Dependencies {
            get {
                return this.dependenciesField;
            }
            set {
                this.dependenciesField = value;
            }
        }
    }
}

#pragma warning restore 1591
