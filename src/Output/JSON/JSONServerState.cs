/*
 * Serializable snapshot of one server's state: availability and up-to-date flags, a message,
 * dependency data and optional validation steps. Each step records a description, its elapsed time
 * in milliseconds and an optional error message.
 */
using System;
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONServerState
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public bool Available { get; set; }
        [DataMember]
        public bool UpToDate { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public JSONDependencyInfo[] Dependencies { get; set; }
        [DataMember]
        public JSONDBDependencies DBDependencies { get; set; }
        /// <summary>
        /// Omitted from the output while null, so states without validation steps carry no
        /// ValidationSteps member.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public JSONServerValidationStep[] ValidationSteps { get; set; }
    }

    [DataContract]
    public class JSONServerValidationStep
    {
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public long ElapsedMilliseconds { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
    }
    #endregion
}
