/*
 * One entry of the tariff-to-penalty relation file, read and written as JSON through its
 * data-contract members.
 */
using System;
using System.Runtime.Serialization;

namespace LormeDor.iiko.Front.Tariffing.Models
{
    [DataContract]
    internal class TariffPenaltyRelation
    {
        [DataMember]
        public Guid PenaltyGuid { get; set; }

        [DataMember]
        public Guid TariffGuid { get; set; }
    }
}
