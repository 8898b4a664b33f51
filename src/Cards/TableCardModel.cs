/*
 * Holds the halls of the card configuration and answers two card lookups: which live table a card
 * belongs to, and which default tariff applies, taken from the hall rather than from the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.iiko.Front.Tariffing.Models;
using Resto.Front.Api;

namespace LormeDor.iiko.Front.Tariffing.Cards
{
    /// <summary>
    /// Класс для хранения карт столов
    /// </summary>
    public class TableCardModel
    {
        public TableCardModel(List<Hall> halls)
        {
            Halls = halls;
        }

        public List<Hall> Halls { get; set; }

        public Guid? GetTableIdByCard(string card)
        {
            try
            {
                // The first hall with a table carrying this exact card track wins, so a track
                // listed twice resolves to its first match.
                var hall = Halls.FirstOrDefault(h => h.Tables.Any(t => t.CardTrack == card));
                Guid? tableGuid = hall?.Tables.FirstOrDefault(t => t.CardTrack == card).TableGuid;
                
                if (tableGuid != null && tableGuid != Guid.Empty)
                {
                    PluginContext.Log.Info($"Get guid table {tableGuid.Value}");
                    // The id is checked against the live sections; if the hall or table is gone,
                    // First throws and the catch returns null.
                    return PluginContext.Operations.GetRestaurantSections().First(h => h.Id == hall.HallGuid)
                        .Tables.First(t => t.Id == tableGuid).Id;
                }

            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"GetTableIdByCard error:\n{e}");
            }
            
            return null;

        }

        public Guid GetTariffByCard(string card)
        {
            // Throws when no hall holds the card; CardManager calls it only after GetTableIdByCard
            // has found one.
            return Halls.FirstOrDefault( hall => hall.Tables.Any(t => t.CardTrack == card)).DefaultTariffId;
        }
    }
}
