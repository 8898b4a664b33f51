/*
 * Plain data holders for a hall and its tables. A hall carries its GUID, name, default tariff GUID
 * and list of tables, and each table has a number, a card track and a GUID.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;

namespace LormeDor.iiko.Front.Tariffing.Models
{
    public class Hall
    {
        /// <summary>
        /// Stores the given list reference as is, without copying it, so later changes to the
        /// caller's list show through Tables.
        /// </summary>
        public Hall(Guid hallId, string name, List<Table> tables, Guid defaultTariffId)
        {
            Name = name;
            DefaultTariffId = defaultTariffId;
            Tables = tables;
            HallGuid = hallId;
        }

        public Guid HallGuid { get; set; }
        public string Name { get; set; }
        public Guid DefaultTariffId { get; set; }

        public List<Table> Tables { get; set; }
    }

    public class Table
    {
        public Table(int number, string cardTrack, Guid tableGuid)
        {
            Number = number;
            CardTrack = cardTrack;
            TableGuid = tableGuid;
        }

        public int Number { get; set; }
        public string CardTrack { get; set; }
        public Guid TableGuid { get; set; }

        
    }
}
