/*
 * Serializable data-contract types: a licence client's external ID and note, and simulation
 * settings that select a connection behaviour together with on and off durations.
 */
using System;
using System.Runtime.Serialization;

namespace MilaLio
{
    [Serializable]
    [DataContract]
    public class LicenceClientProperties
    {
        [DataMember]
        public string ExternalID { get; set; }

        [DataMember]
        public string Note { get; set; }

    }

    [Serializable]
    [DataContract]
    public class SimulationSettings
    {
        public enum SimulationType
        {
            NoRestrictions,
            Blackout,
            InstableConnection,
        }

        [DataMember]
        public SimulationType Type { get; set; }

        [DataMember]
        public TimeSpan OnTime { get; set; }

        [DataMember]
        public TimeSpan OffTime { get; set; }


    }
}
