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
    public class Dependencies {
        
        private DBDependency[] dBDependencyField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("DBDependency")]
        public DBDependency[] DBDependency {
            get {
                return this.dBDependencyField;
            }
            set {
                this.dBDependencyField = value;
            }
        }
    }
}

#pragma warning restore 1591
