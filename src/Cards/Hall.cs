/*
 * Holds a named hall, its tables and the default tariff identifier, all settable after
 * construction.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.iiko.Front.Tariffing.Cards
{
  public class Hall
  {
    public Hall(string name, List<Table> tables, Guid defaultTariffId)
    {
      this.Name = name;
      this.DefaultTariffId = defaultTariffId;
      // Keeps the caller's list itself, so later changes to it appear in Tables.
      this.Tables = tables;
    }

    public string Name { get; set; }

    public Guid DefaultTariffId { get; set; }

    public List<Table> Tables { get; set; }
  }
}
