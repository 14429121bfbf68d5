/*
 * Data contract for one named environment value with an optional type. TechSummary prints "Name
 * (Type): Value", using "-" for a blank Type or Value, so Name "Port" with Value "80" and no type
 * prints "Port (-): 80".
 */
using System;
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONEnvironmentInformation
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Type { get; set; }

        public string TechSummary => Name + " (" + (string.IsNullOrWhiteSpace(Type) ? "-" : Type) + "): " + (string.IsNullOrWhiteSpace(Value) ? "-" : Value);
    }
}
