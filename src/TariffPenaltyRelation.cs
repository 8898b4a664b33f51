using System;
using System.Runtime.Serialization;

namespace LormeDor.iiko.Front.Tariffing
{
    /// <summary>
    /// Связь тарифа и штрафа
    /// </summary>
    [DataContract]
    internal class TariffPenaltyRelation
    {
        /// <summary>
        /// Гуид штрафа
        /// </summary>
        [DataMember]
        public Guid PenaltyGuid { get; set; }

        /// <summary>
        /// Гуид тарифа
        /// </summary>
        [DataMember]
        public Guid TariffGuid { get; set; }
    }
}
