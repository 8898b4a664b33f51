using System;
using System.Runtime.Serialization;

namespace LormeDor.iiko.Front.Tariffing
{
    /// <summary>
    /// Связь тарифа и времени посадки за столом
    /// </summary>
    [DataContract]
    internal class TariffTimeRelation
    {
        /// <summary>
        /// Гуид тарифа
        /// </summary>
        [DataMember]
        public Guid TariffGuid { get; set; }

        /// <summary>
        /// Время посадки за столом
        /// </summary>
        [DataMember]
        public int TariffMinutes { get; set; }
    }
}
