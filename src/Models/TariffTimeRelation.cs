/*
 * One entry of the tariff time relation file: a tariff GUID, its minutes, and whether it is a
 * single tariff.
 */
using System;
using System.Runtime.Serialization;

namespace LormeDor.iiko.Front.Tariffing.Models
{
    [DataContract]
    internal class TariffTimeRelation
    {
        [DataMember]
        public Guid TariffGuid { get; set; }

        [DataMember]
        public int TariffMinutes { get; set; }

        [DataMember]
        public bool IsSingle { get; set; }
    }
}
